/*
 * Fiscalizes sell and return receipts by id and payload, each asynchronously yielding a
 * CheckBoxReceiptStatus.
 */
namespace OutPOSt.Infrastructure
{
 using System.Threading.Tasks;
 using OutPOSt.Models;

 public interface ICheckBoxReceiptClient
 {
  Task<CheckBoxReceiptStatus> FiscalizeSellAsync(string receiptId,object payload);
  Task<CheckBoxReceiptStatus> FiscalizeReturnAsync(string receiptId,object payload);
 }
}
