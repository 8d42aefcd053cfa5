/*
 * Holds start and latest timestamps of one mouse motion, plus a quiet-gap constant.
 */
namespace ValnoTia;

readonly record struct MouseMotion(long StartedAt, long LastAt) { internal const int QuietGapMilliseconds = 350; }
