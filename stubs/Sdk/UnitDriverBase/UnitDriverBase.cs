// Stand-in for the SDK's UnitDriverBase library: the safe iterator task, the request's response
// message, tracing, a locked dictionary and the range, mask and Guid helpers.
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.ComInterface;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.Enums;
using Genetec.DeviceIntegration.UnitDrivers.Interfaces.XmlInterface;
using Microsoft.Ccr.Core;

namespace UnitDriverBase
{
    /// <summary>
    /// Runs an iterator and each task it yields. An exception ends this iterator only: it is logged
    /// and the caller goes on.
    /// </summary>
    public class SafeIterativeTask : ITask
    {
        private readonly Func<IEnumerator<ITask>> m_iteratorFactory;

        public SafeIterativeTask(Func<IEnumerator<ITask>> iteratorFactory)
        {
            m_iteratorFactory = iteratorFactory;
        }

        public void Execute()
        {
            try
            {
                DispatcherQueue.RunToEnd(m_iteratorFactory());
            }
            catch (Exception exception)
            {
                DebugTrace.Error("SafeIterativeTask", Guid.Empty, exception.ToString());
            }
        }
    }

    public class ResponseMsg
    {
        public Guid UnitGuid { get; set; }

        public ResponseParams ResponseParams { get; set; }

        public Exception Exception { get; set; }

        public ResponseMsg(Guid unitGuid, ResponseParams responseParams)
        {
            UnitGuid = unitGuid;
            ResponseParams = responseParams;
        }

        public bool IsOk()
        {
            return ResponseParams.StatusCode == StatusCode.Success;
        }

        public void SetErrorInfo(StatusCode statusCode, string errorMessage)
        {
            ResponseParams.StatusCode = statusCode;
            ResponseParams.ErrorMessage = errorMessage;
        }

        public void ResetToOkStatus()
        {
            SetErrorInfo(StatusCode.Success, null);
            Exception = null;
        }
    }

    public static class DebugTrace
    {
        public static void Info(string source, Guid unitGuid, params string[] message)
        {
            Write("Info", source, unitGuid, message);
        }

        public static void Warning(string source, Guid unitGuid, params string[] message)
        {
            Write("Warning", source, unitGuid, message);
        }

        public static void Error(string source, Guid unitGuid, params string[] message)
        {
            Write("Error", source, unitGuid, message);
        }

        private static void Write(string level, string source, Guid unitGuid, string[] message)
        {
            Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {source} {unitGuid}: {string.Concat(message)}");
        }
    }

    public class ThreadSafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> m_dictionary = new Dictionary<TKey, TValue>();

        public TValue this[TKey key]
        {
            get
            {
                lock (m_dictionary)
                {
                    return m_dictionary[key];
                }
            }
        }

        public void Add(TKey key, TValue value)
        {
            lock (m_dictionary)
            {
                m_dictionary.Add(key, value);
            }
        }

        public bool ContainsKey(TKey key)
        {
            lock (m_dictionary)
            {
                return m_dictionary.ContainsKey(key);
            }
        }

        public void Clear()
        {
            lock (m_dictionary)
            {
                m_dictionary.Clear();
            }
        }

        public bool RemoveSafe(TKey key)
        {
            lock (m_dictionary)
            {
                return m_dictionary.Remove(key);
            }
        }
    }

    public static class MsgHelpers
    {
        /// <summary>
        /// Maps value from the extension (host) range onto the driver (device) range.
        /// </summary>
        public static float ConvertExtensionRangeToDriverRangeValue(float extMin, float extMax, float drvMin, float drvMax, float value)
        {
            return drvMin + (value - extMin) * (drvMax - drvMin) / (extMax - extMin);
        }

        /// <summary>
        /// Maps value from the driver (device) range onto the extension (host) range.
        /// </summary>
        public static float ConvertDriverRangeToExtensionRangeValue(float drvMin, float drvMax, float extMin, float extMax, float value)
        {
            return ConvertExtensionRangeToDriverRangeValue(drvMin, drvMax, extMin, extMax, value);
        }

        public static IPAddress ConvertFromPrefixLenghtToSubnetMaskNotation(int prefixLength)
        {
            uint mask = prefixLength <= 0 ? 0 : uint.MaxValue << (32 - Math.Min(prefixLength, 32));
            return new IPAddress(new[] { (byte)(mask >> 24), (byte)(mask >> 16), (byte)(mask >> 8), (byte)mask });
        }
    }

    public static class CommonGuidHelpers
    {
        private static readonly Regex s_mac = new Regex("^[0-9A-Fa-f]{2}([:-][0-9A-Fa-f]{2}){5}$");

        public static bool IsValidMac(string mac)
        {
            return mac != null && s_mac.IsMatch(mac);
        }

        public static Guid GenerateGuidFromMacAddr(uint disambiguator, string mac)
        {
            return GuidFrom(disambiguator, "mac:" + mac.Replace('-', ':').ToLowerInvariant());
        }

        public static Guid GenerateGuidFromIpAddrAndPort(uint disambiguator, IPAddress address, int port)
        {
            return GuidFrom(disambiguator, $"ip:{address}:{port}");
        }

        /// <summary>
        /// The same inputs always give the same Guid.
        /// </summary>
        internal static Guid GuidFrom(uint disambiguator, string identity)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(disambiguator + "/" + identity));
            return new Guid(hash);
        }
    }

    public abstract class AbstractUnitDriverInfo : IUnitDriverInfo
    {
        protected Guid m_driverIdGuid;

        public abstract void GetDriverInfo(out string driverName, out string version, out string path);

        public abstract void GetDriverGuid(out string driverGuid);

        public abstract void GetDriverDiscoveryGuid(out string discoveryGuid);

        /// <summary>
        /// Name, version and file path of the concrete driver's assembly.
        /// </summary>
        protected void InternalGetDriverInfo(out string driverName, out string version, out string path)
        {
            Assembly assembly = GetType().Assembly;
            driverName = assembly.GetName().Name;
            version = assembly.GetName().Version.ToString();
            path = assembly.Location;
        }
    }
}
