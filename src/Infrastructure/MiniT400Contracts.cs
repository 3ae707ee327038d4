/*
 * Splits access to a MiniT400 device into narrow contracts: one for fiscal receipts and reports,
 * one for reading and writing products, one for a command error state and one for the raw serial
 * link. The fiscal and product clients share the status, monitor error mask and product-range
 * reads, and none of these device calls returns a Task, so they block. Three of the four contracts
 * extend IDisposable and can be used in using blocks; the error reader does not.
 */
using System;
using System.Collections.Generic;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure
{
    internal interface IMiniT400FiscalClient : IDisposable
    {
        MiniT400Status GetStatus();
        uint GetMonitorErrorMask();
        List<MiniT400Product> ReadProducts(uint fromCode, uint toCode);
        void RegisterCashier(int cashierNumber, uint password);
        void OpenSaleReceipt(bool isReturn);
        decimal AddSaleItem(uint code, decimal quantity, bool weighted);
        void ApplyPositionAdjustment(decimal amountUah, bool discount);
        decimal Pay(int paymentType, decimal amountUah);
        void PrintDailyReport(bool zReport, uint reportPassword);
        void CancelReceipt();
    }

    internal interface IMiniT400PaymentErrorReader
    {
        MiniT400CommandErrorState GetCommandErrorState(bool reset);
    }

    internal interface IMiniT400ProductClient : IDisposable
    {
        MiniT400Status GetStatus();
        uint GetMonitorErrorMask();
        List<MiniT400Product> ReadProducts(uint fromCode, uint toCode);
        void UpsertProduct(uint code, string name, decimal priceUah, ulong barcode, bool weighted, int taxNumber, int department, bool disableQuantityAccounting);
        void UpdateExistingProductForOutpost(MiniT400Product existing, decimal priceUah, bool weighted, int taxNumber);
    }

    /// <summary>
    /// Its members match same-named members of System.IO.Ports.SerialPort in name and signature, so
    /// a thin wrapper over that class can satisfy this contract.
    /// </summary>
    internal interface IMiniT400SerialTransport : IDisposable
    {
        bool IsOpen { get; }
        int ReadTimeout { get; set; }

        void Open();
        void Close();
        void DiscardInBuffer();
        void DiscardOutBuffer();
        void Write(byte[] buffer, int offset, int count);
        int ReadByte();
        int Read(byte[] buffer, int offset, int count);
    }
}
