/*
 * Provides a rollback that never throws: any exception from Rollback is caught and, when a logger
 * is supplied, logged as a warning.
 */
using Serilog;
using Serilog.Core;
using System;
using System.Data;

namespace solbeto.Extensions
{
    public static class DbTransactionExtensions
    {
        public static void TryRollback(this IDbTransaction transaction, Logger logger = null)
        {
            try
            {
                transaction.Rollback();
            }
            catch (Exception ex)
            {
                // Without a logger, the failure is dropped and nothing is recorded.
                logger?.Warning(ex, "Transaction rollback failed");
            }
        }
    }
}
