using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TorreRa
{
    public enum TNowPaymentsStatus
    {
        created,
        waiting,
        confirming,
        confirmed,
        sending,
        partially_paid,
        finished,
        completed,
        failed,
        refunded,
        expired
    }

    public class TBridaVioInvoice
    {
        public string InvoiceId { get; set; }
        public string MachineId { get; set; }
        public string UserEmail { get; set; }
        public decimal AmountUsd { get; set; }
        public string PayCurrency { get; set; }
        public string Status { get; set; }
        public string InvoiceUrl { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime EmailedAt { get; set; }
    }

    /// <summary>
    /// Invoices issued through NowPayments, kept as a JSON list in invoices.json beside the program.
    /// </summary>
    public static class TInvoiceHelper
    {
        private static readonly object _lock = new object();

        private static string mGetInvoiceVault()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "invoices.json");
        }

        private static List<TBridaVioInvoice> mLoadInvoices()
        {
            string lpath = mGetInvoiceVault();
            if (!File.Exists(lpath)) return new List<TBridaVioInvoice>();
            return JsonSerializer.Deserialize<List<TBridaVioInvoice>>(File.ReadAllText(lpath)) ?? new List<TBridaVioInvoice>();
        }

        private static void mUpdate(string vinvoiceId, Action<TBridaVioInvoice> vchange)
        {
            lock (_lock)
            {
                var linvoices = mLoadInvoices();
                foreach (var linvoice in linvoices.Where(i => i.InvoiceId == vinvoiceId))
                    vchange(linvoice);
                File.WriteAllText(mGetInvoiceVault(), JsonSerializer.Serialize(linvoices));
            }
        }

        private static bool mIsUnpaid(string vstatus)
        {
            return !TNowPaymentsClient.mIsPaidStatus(vstatus)
                && vstatus != nameof(TNowPaymentsStatus.failed)
                && vstatus != nameof(TNowPaymentsStatus.refunded)
                && vstatus != nameof(TNowPaymentsStatus.expired);
        }

        public static void mSaveInvoice(TBridaVioInvoice vinvoice)
        {
            lock (_lock)
            {
                var linvoices = mLoadInvoices();
                linvoices.RemoveAll(i => i.InvoiceId == vinvoice.InvoiceId);
                linvoices.Add(vinvoice);
                File.WriteAllText(mGetInvoiceVault(), JsonSerializer.Serialize(linvoices));
            }
        }

        public static void mSaveInvoice(string vinvoiceId, string vmachineId, string vuserEmail, decimal vamountUsd)
        {
            mSaveInvoice(new TBridaVioInvoice
            {
                InvoiceId = vinvoiceId,
                MachineId = vmachineId,
                UserEmail = vuserEmail,
                AmountUsd = vamountUsd,
                Status = nameof(TNowPaymentsStatus.waiting),
                CreatedAt = DateTime.UtcNow
            });
        }

        public static void mUpdateInvoiceStatus(string vinvoiceId, string vstatus)
        {
            mUpdate(vinvoiceId, i => i.Status = vstatus);
        }

        public static void mMarkInvoiceEmailed(string vinvoiceId)
        {
            mUpdate(vinvoiceId, i => i.EmailedAt = DateTime.UtcNow);
        }

        public static void mInvoiceSent(string vinvoiceId)
        {
            mMarkInvoiceEmailed(vinvoiceId);
        }

        public static TBridaVioInvoice mFindLatestUnpaidByMachineId(string vmachineId)
        {
            lock (_lock)
                return mLoadInvoices().Where(i => i.MachineId == vmachineId && mIsUnpaid(i.Status))
                                      .OrderByDescending(i => i.CreatedAt).FirstOrDefault();
        }

        public static TBridaVioInvoice mFindLatestPaidByMachineId(string vmachineId)
        {
            lock (_lock)
                return mLoadInvoices().Where(i => i.MachineId == vmachineId && TNowPaymentsClient.mIsPaidStatus(i.Status))
                                      .OrderByDescending(i => i.CreatedAt).FirstOrDefault();
        }
    }
}
