/*
 * Records the timing and context of one print chain as a PrintJobLog and returns it as JSON. The
 * constructor stamps the start time and starts a job-wide stopwatch. Setters fill in context, and
 * steps are timed either live (LogStep opens a step, and EndCurrentStep or the next LogStep closes
 * it) or after the fact with AddStepWithDuration. At most one live step is open at a time; a step
 * given no explicit status is graded by ClassifyStatus. Complete closes any open step, appends a
 * PRINT_COMPLETE entry and serialises the job; each method that changes the job does so under
 * _instanceLock.
 */
using Newtonsoft.Json;
using solbeto.Model;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace solbeto.Helper
{
    /// <summary>
    /// Collects structured timing data & context for one print chain,
    /// step by step, and serialises it to JSON when the chain completes.
    /// </summary>
    public class PrintJobLogger
    {
        /// <summary>
        /// The record that Complete serialises; Job hands out this same object, so a reader can see
        /// it half-filled before Complete runs.
        /// </summary>
        private readonly PrintJobLog _job;
        /// <summary>
        /// Started in the constructor and stopped only by Complete; every step offset is measured
        /// against it.
        /// </summary>
        private readonly Stopwatch _jobStopwatch;
        /// <summary>
        /// Null whenever no live step is open; LogStep sets it together with _currentStep, and
        /// EndCurrentStepInternal clears both together.
        /// </summary>
        private Stopwatch _stepStopwatch;
        private PrintStepLog _currentStep;
        /// <summary>
        /// Set by the first Complete call so the terminator step, endTime and totalElapsedMs are
        /// written only once.
        /// </summary>
        private bool _completed;

        public PrintJobLog Job => _job;
        public long ElapsedMs => _jobStopwatch.ElapsedMilliseconds;
        /// <summary>
        /// One lock shared by every mutating method, including Complete, so setters, steps and
        /// completion do not interleave.
        /// </summary>
        private readonly object _instanceLock = new object();

        public PrintJobLogger(string receiptId, string receiptType)
        {
            // success starts true and only SetError turns it false, so a job that never reports an
            // error ends with an "ok" terminator.
            _job = new PrintJobLog
            {
                receiptId = receiptId,
                receiptType = receiptType,
                startTime = DateTime.Now,
                success = true
            };
            _jobStopwatch = Stopwatch.StartNew();
        }

        public void SetSubmitTime(DateTime submitTime)
        {
            lock (_instanceLock)
            {
                _job.submitTime = submitTime;
                // Example: submitted at 10:00:00.000 and started at 10:00:00.350 gives 350; a
                // submit time later than startTime gives a negative value.
                _job.submitToStartMs = (long)(_job.startTime - submitTime).TotalMilliseconds;
            }
        }

        public void SetContext(int orderCount, int totalPrinters)
        {
            lock (_instanceLock)
            {
                _job.orderCount = orderCount;
                _job.totalPrinters = totalPrinters;
            }
        }

        public void SetTransactionInfo(int itemCount, double grandTotal)
        {
            lock (_instanceLock)
            {
                _job.itemCount = itemCount;
                _job.grandTotal = grandTotal;
            }
        }

        public void SetPrintType(string printType)
        {
            lock (_instanceLock)
            {
                _job.printType = printType;
            }
        }

        public void SetProductSummary(string summary)
        {
            lock (_instanceLock)
            {
                _job.productSummary = summary;
            }
        }

        public void SetStaffName(string staffName)
        {
            lock (_instanceLock)
            {
                _job.staffName = staffName;
            }
        }

        public void LogStep(string step,
                            string printerName = null,
                            string printerType = null,
                            string printerInterface = null)
        {
            lock (_instanceLock)
            {
                // Opening a step closes any step still open, with no detail and a duration-based
                // status, so callers may chain LogStep calls without ending each one.
                EndCurrentStepInternal();

                _currentStep = new PrintStepLog
                {
                    step = step,
                    offsetMs = _jobStopwatch.ElapsedMilliseconds,
                    printerName = printerName,
                    printerType = printerType,
                    printerInterface = printerInterface
                };
                // A fresh stopwatch per step; the step's durationMs is measured from here, while
                // offsetMs above is measured from job start.
                _stepStopwatch = Stopwatch.StartNew();
            }
        }

        public void EndCurrentStep(string status = null,
                                   string detail = null,
                                   Dictionary<string, string> metadata = null)
        {
            lock (_instanceLock)
            {
                EndCurrentStepInternal(status, detail, metadata);
            }
        }

        private void EndCurrentStepInternal(string status = null,
                                            string detail = null,
                                            Dictionary<string, string> metadata = null)
        {
            // Does nothing when no step is open, which lets LogStep, EndCurrentStep and Complete
            // call it unconditionally.
            if (_currentStep == null) return;

            _stepStopwatch.Stop();
            _currentStep.durationMs = _stepStopwatch.ElapsedMilliseconds;

            // An explicit status wins; otherwise classify by duration.
            if (status != null) _currentStep.status = status;
            // Runs only when no status was passed, so a caller-given status is never overwritten
            // by the duration thresholds.
            if (_currentStep.status == null)
                _currentStep.status = ClassifyStatus(_currentStep.step, _currentStep.durationMs);

            if (detail != null) _currentStep.detail = detail;

            // Entries are merged into the step's existing metadata, and a key already present is
            // overwritten by the caller's value.
            if (metadata != null)
                foreach (var kv in metadata) _currentStep.metadata[kv.Key] = kv.Value;

            // Steps are appended when they end, not when they start, so the list follows end
            // order.
            _job.steps.Add(_currentStep);
            _currentStep = null;
            _stepStopwatch = null;
        }

        /// <summary>
        /// Record a step whose real duration was measured outside this job's
        /// stopwatch.
        /// </summary>
        public void AddStepWithDuration(string step,
                                        long durationMs,
                                        string printerName = null,
                                        string printerType = null,
                                        string printerInterface = null,
                                        string status = null,
                                        string detail = null,
                                        Dictionary<string, string> metadata = null)
        {
            // Assumes the step has just finished: with 3000 ms elapsed on the job and durationMs
            // 1200, offsetMs is 1800. It goes negative if durationMs exceeds the time since the
            // logger was created.
            var log = new PrintStepLog
            {
                step = step,
                offsetMs = _jobStopwatch.ElapsedMilliseconds - durationMs,
                durationMs = durationMs,
                printerName = printerName,
                printerType = printerType,
                printerInterface = printerInterface,
                status = status ?? ClassifyStatus(step, durationMs),
                detail = detail
            };
            // Unlike EndCurrentStep, this stores the caller's dictionary as the step's metadata
            // instead of merging entries into it.
            if (metadata != null) log.metadata = metadata;

            lock (_instanceLock)
            {
                _job.steps.Add(log);
            }
        }

        public void SetError(string error)
        {
            lock (_instanceLock)
            {
                _job.success = false;
                _job.error = error;
            }
        }

        /// <summary>
        /// Count automatic print retries that occurred during this job.
        /// </summary>
        public void AddAutoRetryAttempts(int attempts)
        {
            lock (_instanceLock)
            {
                // Adds to the running total, so several calls accumulate rather than replace.
                _job.autoRetryCount += attempts;
            }
        }

        public void IncrementManualRetry()
        {
            lock (_instanceLock)
            {
                _job.manualRetryCount++;
            }
        }

        /// <summary>Finalise the log: stop timers, append a "PRINT_COMPLETE" terminator. Returns JSON.</summary>
        public string Complete()
        {
            lock (_instanceLock)
            {
                // Second and later calls return null and leave the job unchanged.
                if (_completed) return null;
                _completed = true;

                // Any step still open is closed with a classified status before the job stopwatch
                // stops, so its duration is counted inside totalElapsedMs.
                EndCurrentStepInternal();
                _jobStopwatch.Stop();
                _job.endTime = DateTime.Now;
                _job.totalElapsedMs = _jobStopwatch.ElapsedMilliseconds;

                // Terminator step — records the end of the chain.
                _job.steps.Add(new PrintStepLog
                {
                    step = "PRINT_COMPLETE",
                    offsetMs = _job.totalElapsedMs,
                    durationMs = 0,
                    status = _job.success ? "ok" : "error",
                    detail = _job.error
                });
            }

            // Serialisation happens after the lock is released; fields left null, such as detail
            // on a successful job, are omitted from the JSON.
            return JsonConvert.SerializeObject(_job, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        /// <summary>
        /// Default classifier: ok below 1s, slow 1-5s, timeout from 5s. Steps whose
        /// cost stays tiny (cash drawer, data prep, barcode gen) use tighter
        /// baselines so a outlier stands out. Steps that block on the user
        /// (retry dialog) are always "ok" regardless of how long the operator took.
        /// </summary>
        private static string ClassifyStatus(string step, long durationMs)
        {
            // Durations at or above slowMax are "timeout" and at or above okMax are "slow". For
            // example, CASH_DRAWER at 150 ms is ok, at 200 ms slow, and at 1000 ms timeout.
            long okMax, slowMax;
            switch (step)
            {
                case "CASH_DRAWER":
                    okMax = 200; slowMax = 1000;
                    break;
                case "DATA_PREPARE":
                    okMax = 500; slowMax = 3000;
                    break;
                case "BARCODE_GEN":
                case "ETAX_QR_GEN":
                    okMax = 200; slowMax = 1000;
                    break;
                case "UI_DISPATCH":
                    okMax = 100; slowMax = 500;
                    break;
                case "LOAD_INSTALLMENT":
                    okMax = 500; slowMax = 3000;
                    break;
                case "NETWORK_CHECK":
                    okMax = 300; slowMax = 500;
                    break;
                case "SAVE_IMAGE":
                    okMax = 500; slowMax = 3000;
                    break;
                case "BITMAP_CAPTURE":
                    okMax = 1000; slowMax = 3000;
                    break;
                case "PRINTER_SEND":
                    okMax = 2000; slowMax = 5000;
                    break;
                // Both names return before any threshold check, so their duration never affects
                // the status.
                case "RETRY_DIALOG":
                case "PRINT_COMPLETE":
                    return "ok";
                // Any step name not listed uses 1000/5000: 999 ms is ok, 4999 ms slow, and 5000 ms
                // timeout.
                default:
                    okMax = 1000; slowMax = 5000;
                    break;
            }

            if (durationMs >= slowMax) return "timeout";
            if (durationMs >= okMax) return "slow";
            return "ok";
        }
    }
}
