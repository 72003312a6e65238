/*
 * Sets up Sentry once, with personal data sent only when the settings allow it, then records timed
 * transactions and info-level messages through it. Initialize reads settings and should run before
 * the other calls. FinishTransaction turns this class's three-value status into a Sentry span
 * status.
 */
using Sentry;
using UnityEngine;
using VRC.PackageManagement.Core;

namespace VRC.PackageManagement
{
    /// <summary>
    /// Usage events and timed transactions, over Sentry. No address is configured, so nothing leaves this machine.
    /// </summary>
    public static class Analytics
    {
        public enum TransactionStatus
        {
            Ok,
            Unknown,
            Cancelled
        }

        public static void Initialize()
        {
            bool allowPii = Settings.Load().allowPii;
            SentrySdk.Init(options =>
            {
                options.Dsn = SentryConstants.DisableSdkDsnValue;
                options.SendDefaultPii = allowPii;
                options.Release = Application.version;
                // A rate of 1.0 keeps every transaction instead of a sampled share.
                options.TracesSampleRate = 1.0;
            });
        }

        public static ITransactionTracer StartTransaction(string name, string operation) => SentrySdk.StartTransaction(name, operation);

        public static void FinishTransaction(ITransactionTracer transaction, TransactionStatus status)
        {
            // Ok maps to Ok and Cancelled to Cancelled; Unknown, and any other value, maps to
            // UnknownError.
            transaction.Finish(status == TransactionStatus.Ok ? SpanStatus.Ok
                : status == TransactionStatus.Cancelled ? SpanStatus.Cancelled : SpanStatus.UnknownError);
        }
    }

    public static class AnalyticsInterface
    {
        public static void Send(string eventName) => SentrySdk.CaptureMessage(eventName, SentryLevel.Info);
    }
}
