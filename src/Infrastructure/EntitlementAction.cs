/*
 * Actions an entitlement can cover, where the zero default is View.
 */
namespace OutPOSt.Infrastructure
{
 public enum EntitlementAction
 {
  View=0,
  PrintExistingReceipt=1,
  Export=2,
  Backup=3,
  ActivateLicense=4,
  NewBusinessWrite=5
 }
}
