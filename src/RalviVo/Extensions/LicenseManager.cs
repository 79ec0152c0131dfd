/*
 * Keeps process-wide licensing state in static fields: the applied key and configuration, three
 * switches whose defaults are computed on first read, and one shared telemetry logger guarded by a
 * lock. ApplyLicense stores the parsed key once and then starts the validator, dev-seat reporting
 * and telemetry according to the switches. ValidateCaller and the Report methods forward to the
 * validator or the telemetry logger only while their switch is on, and telemetry also needs a live
 * instance. Shutdown stops the validator and disposes the telemetry logger but leaves the key and
 * switches as they are.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace RalviVo.Extensions
{
    internal static class LicenseManager
    {
        /// <summary>
        /// Created with the class and shared by Start, Stop, RecordCall and the throttling
        /// properties, so those settings hold whether or not validation is running.
        /// </summary>
        private static readonly ApiUsageTracker _validator = new ApiUsageTracker();
        private static TelemetryLogger _telemetry;
        /// <summary>
        /// Guards creating, stopping and disposing _telemetry so that two threads cannot both build
        /// a logger or use one that is being torn down.
        /// </summary>
        private static readonly object _telemetryLock = new object();
        /// <summary>
        /// Null means undecided. A getter fills these from the Default methods, and a null default
        /// leaves them null, so the next read computes the default again.
        /// </summary>
        private static bool? _licenseValidationEnabled = null;
        private static bool? _usageTrackingEnabled = null;
        private static bool? _telemetryEnabled = null;
        private static nmwsws _licenseKey;
        private static nmwsmn _productConfiguration;

        /// <summary>
        /// Get or set whether to enable or disable license validation.
        /// </summary>
        public static bool LicenseValidationEnabled
        {
            get
            {
                if (_licenseValidationEnabled is null) _licenseValidationEnabled = GetDefaultEnabled();
                return _licenseValidationEnabled is not null && _licenseValidationEnabled.Value;
            }
            set
            {
                // Without an applied key, or when LicenseKey.twuqri is false, the setter logs and
                // returns, and the stored flag keeps its old value.
                if (LicenseKey == null)
                {
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(6112), ConsoleColor.DarkYellow);
                    return;
                }
                if (!LicenseKey.twuqri)
                {
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(6054), ConsoleColor.DarkYellow);
                    return;
                }
                _licenseValidationEnabled = value;
                if (value)
                {
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(5971), ConsoleColor.DarkYellow);
                    // Turning validation on starts the validator with the key's twuqqn value, and
                    // turning it off stops it immediately.
                    _validator.Start(LicenseKey?.twuqqn, ProductConfiguration);
                    return;
                }
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(5925), ConsoleColor.DarkYellow);
                _validator.Stop();
            }
        }

        /// <summary>
        /// Get or set whether to track and report all license validation usage.
        /// </summary>
        public static bool UsageTrackingEnabled
        {
            get
            {
                if (_usageTrackingEnabled is null) _usageTrackingEnabled = GetDefaultUsageTracking();
                return _usageTrackingEnabled is not null && _usageTrackingEnabled.Value;
            }
            set
            {
                // This only stores and logs the flag. Dev-seat reporting is started only by
                // ApplyLicense, so changing this afterwards starts or stops nothing.
                _usageTrackingEnabled = value;
                if (_usageTrackingEnabled.Value)
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(5873), ConsoleColor.DarkYellow);
                else
                {
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(5843), ConsoleColor.DarkYellow);
                }
            }
        }

        /// <summary>
        /// Get or set whether to enable or disable Telemetry.
        /// </summary>
        public static bool TelemetryEnabled
        {
            get
            {
                if (_telemetryEnabled is null) _telemetryEnabled = GetDefaultEnabled();
                return _telemetryEnabled is not null && _telemetryEnabled.Value;
            }
            set
            {
                _telemetryEnabled = value;
                if (_telemetryEnabled.Value)
                {
                    IronSoftware.Logger.Log(nmwsyk.ttjrlk(5812), ConsoleColor.DarkYellow);
                    // Enabling before ApplyLicense only stores the flag, because the key and
                    // configuration are still null; ApplyLicense then starts telemetry through
                    // StartTelemetry.
                    lock (_telemetryLock)
                        if (_telemetry is null && LicenseKey != null && ProductConfiguration != null)
                        {
                            _telemetry = new TelemetryLogger();
                            _telemetry.Start(LicenseKey?.twuqqn, ProductConfiguration);
                        }
                    return;
                }
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(5780), ConsoleColor.DarkYellow);
                lock (_telemetryLock)
                    if (_telemetry is not null)
                    {
                        // Disabling calls Stop, but Shutdown calls Dispose; the two paths end
                        // telemetry differently.
                        _telemetry.Stop();
                        _telemetry = null;
                    }
            }
        }

        /// <summary>
        /// Applied license key.
        /// </summary>
        public static nmwsws LicenseKey { get => _licenseKey; private set => _licenseKey = value; }

        /// <summary>
        /// Applied product configuration.
        /// </summary>
        public static nmwsmn ProductConfiguration { get => _productConfiguration; private set => _productConfiguration = value; }

        /// <summary>
        /// Gets or sets the custom license group throttling value globally on client machine.
        /// </summary>
        public static decimal ThrottlingValue { get => _validator.FlushIntervalSeconds; set => _validator.FlushIntervalSeconds = value; }

        /// <summary>
        /// Gets or sets the second custom license group throttling value globally on client machine.
        /// </summary>
        public static decimal ThrottlingLimit { get => _validator.SendIntervalSeconds; set => _validator.SendIntervalSeconds = value; }

        /// <summary>
        /// Sets explicitly the custom license group DeviceId globally on client machine.
        /// </summary>
        public static string DeviceId { set => _validator.ExcludedTypes = value; }

        /// <summary>
        /// License validation by class method caller.
        /// </summary>
        public static void ValidateCaller(MethodBase method, params object[] parameters)
        {
            // A null method is ignored, so nothing is recorded for it.
            if (LicenseValidationEnabled && method != null)
                _validator.RecordCall(method, parameters);
        }

        /// <summary>
        /// Applies the license key and starts the enabled license services.
        /// </summary>
        public static void ApplyLicense(string licenseKey, nmwsmn configuration)
        {
            // Only the first successful call takes effect. A call whose key fails to parse leaves
            // LicenseKey null, so a later call can try again.
            if (LicenseKey != null) return;
            // The switches are read here before LicenseKey is set, so their defaults are computed
            // with a null key. Without a debugger attached, that gives false, which is then kept.
            if (LicenseValidationEnabled || UsageTrackingEnabled || TelemetryEnabled)
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(4546), ConsoleColor.DarkYellow);
            try
            {
                LicenseKey = nmwsws.atvyrd(licenseKey, configuration);
            }
            catch (IronSoftware.Exceptions.LicensingException ex)
            {
                // The logged text has the exception message appended. The return comes before
                // ProductConfiguration is set, so a failed key starts no service. Exceptions of
                // other types are not caught here.
                IronSoftware.Logger.Log(nmwsyk.ttjrlk(4490) + ex.Message, ConsoleColor.DarkYellow);
                return;
            }
            ProductConfiguration = configuration;
            if (LicenseValidationEnabled)
                _validator.Start(licenseKey, configuration);
            if (UsageTrackingEnabled)
                DevSeatReporter.ReportAsync(licenseKey, configuration);
            if (TelemetryEnabled)
                StartTelemetry(configuration, licenseKey);
        }

        private static void StartTelemetry(nmwsmn configuration, string licenseKey)
        {
            // The null check inside the lock means that repeated calls, or a race with the
            // TelemetryEnabled setter, still leave exactly one logger.
            lock (_telemetryLock)
            {
                if (_telemetry is not null)
                    return;
                _telemetry = new TelemetryLogger();
                _telemetry.Start(licenseKey, configuration);
            }
        }

        /// <summary>
        /// Call Telemetry
        /// </summary>
        public static void ReportMetric(nmwsmn configuration, int code, string name, double value)
        {
            if (!TelemetryEnabled) return;
            // If Shutdown or the disable path clears _telemetry, calls made afterwards return
            // without logging.
            if (_telemetry == null) return;
            _telemetry.LogOperation(configuration, code, name, value);
        }

        /// <summary>
        /// Call Telemetry
        /// </summary>
        public static void ReportOperation(nmwsmn configuration, bool success, int code, long value)
        {
            if (!TelemetryEnabled) return;
            if (_telemetry == null) return;
            _telemetry.LogResult(configuration, success, code, value);
        }

        /// <summary>
        /// Call Telemetry
        /// </summary>
        public static void ReportEvent(string name, Dictionary<string, object> properties)
        {
            if (!TelemetryEnabled) return;
            // Copying the field to a local means a concurrent Shutdown that sets it to null
            // between the check and the call cannot cause a null dereference.
            var telemetry = _telemetry;
            if (telemetry == null) return;
            telemetry.LogEvent(name, properties);
        }

        public static void Shutdown()
        {
            // The key, configuration and flags remain set, so a later ApplyLicense returns early,
            // while setting TelemetryEnabled to true would build a new logger.
            _validator.Stop();
            lock (_telemetryLock)
            {
                if (_telemetry is not null)
                {
                    _telemetry.Dispose();
                    _telemetry = null;
                }
            }
        }

        private static bool? GetDefaultUsageTracking()
        {
            // Without a debugger attached, usage tracking defaults to false. With one attached, it
            // follows LicenseKey.twuqrg, which is null while no key is applied.
            if (Debugger.IsAttached)
                return LicenseKey?.twuqrg;
            return false;
        }

        private static bool? GetDefaultEnabled()
        {
            // Returns false when no debugger is attached and the key is missing or its twuqqz is
            // false. Otherwise it returns twuqrh, which is null when a debugger is attached but no
            // key is applied.
            if (!Debugger.IsAttached && !(LicenseKey?.twuqqz ?? false))
            {
                return false;
            }
            return LicenseKey?.twuqrh;
        }
    }
}
