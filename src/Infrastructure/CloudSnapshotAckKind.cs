/*
 * Kinds of cloud snapshot acknowledgement, with the zero default meaning Invalid.
 */
namespace OutPOSt.Infrastructure
{
 internal enum CloudSnapshotAckKind
 {
  Invalid=0,
  LegacyAccepted=1,
  Exact=2,
  NotApplied=3
 }
}
