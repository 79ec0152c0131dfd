using DeviceId;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace RalviVo.Extensions
{
    /// <summary>
    /// Builds identity strings for the machine and for the first application assembly on the call
    /// stack.
    /// </summary>
    internal static class MachineIdentity
    {
       
        /// <summary>
        /// Returns an empty string if DeviceId throws, so callers must accept "" as a result.
        /// </summary>
        public static string GetDeviceId()
        {
            try
            {
                return new DeviceIdBuilder().AddMachineName().AddOsVersion().AddUserName().ToString();
            }
            catch
            {
                // Fallback if device ID generation fails
            }
            return "";
        }

        public static string GetMachineFingerprint()
        {
            var fingerprint = new nmwsxt();
            return fingerprint.ToString();
        }

        /// <summary>
        /// Calculates an identity token for the calling assembly.
        /// Resolves the assembly from the call stack, with thread-safe lazy initialization.
        /// </summary>
        /// <returns>Identity token, or empty string if assembly cannot be resolved</returns>
        public static string GetCallerIdentityToken()
        {
            // Fast path: if already cached, return immediately (no lock needed for read)
            if (callingAssembly != null)
            {
                // The token is rebuilt on each call; only the resolved assembly is cached.
                var cachedInput = BuildIdentityInput(callingAssembly);
                return EncodeIdentity(cachedInput);
            }

            // Ensure Assembly is resolved before calculating
            lock (syncRoot)
            {
                // Double-check pattern: another thread may have resolved it while we were waiting
                if (callingAssembly == null)
                {
                    // The stack is walked inside the lock, so the caller at first use decides the
                    // cached assembly for the whole process.
                    callingAssembly = ResolveCallingAssembly();
                }
            }

            if (callingAssembly != null)
            {
                string fullIdentityInput = BuildIdentityInput(callingAssembly);
                return EncodeIdentity(fullIdentityInput);
            }

            // Returned when only excluded assemblies are on the stack; the lookup is then retried
            // on the next call.
            return "";
        }

        /// <summary>
        /// Resolves the calling assembly early if it has not been resolved yet.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (callingAssembly == null)
            {
                GetCallerIdentityToken();
            }
        }


        /// <summary>
        /// Extracts identity string from assembly (name, PublicKeyToken and GUID)
        /// </summary>
        /// <param name="assembly">Assembly to extract identity from</param>
        /// <returns>Identity string combining name, PublicKeyToken and GUID</returns>
        private static string BuildIdentityInput(Assembly assembly)
        {
            var assemblyName = assembly.GetName();
            var stringBuilder = new System.Text.StringBuilder();

            // Append assembly name
            stringBuilder.Append(assemblyName.Name);

            // Extract PublicKeyToken
            var publicKeyToken = assemblyName.GetPublicKeyToken();
            // Unsigned assemblies add no token segment, so their input carries no '|' unless they
            // have a GuidAttribute.
            if (publicKeyToken != null && publicKeyToken.Length > 0)
            {
                stringBuilder.Append("|");
                // Hex-encodes the token without dashes, e.g. bytes B7 7A become "B77A".
                stringBuilder.Append(System.BitConverter.ToString(publicKeyToken).Replace("-", ""));
            }

            // Extract GUID from GuidAttribute
            var guidAttribute = (GuidAttribute?)assembly.GetCustomAttribute(typeof(GuidAttribute));
            if (guidAttribute != null)
            {
                stringBuilder.Append("|");
                stringBuilder.Append(guidAttribute.Value);
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Encodes identity string as a GUID built from its MD5 hash
        /// </summary>
        /// <param name="fullIdentityInput">Combined identity input string</param>
        /// <returns>Identity token</returns>
        private static string EncodeIdentity(string fullIdentityInput)
        {
            var md5Instance = new Md5Hasher();
            // The 16-byte digest fits the Guid(byte[]) constructor exactly; any other length would
            // throw.
            var md5Hash = md5Instance.ComputeHash(Encoding.UTF8.GetBytes(fullIdentityInput));
            
            // Create GUID from MD5 hash
            var guidFromHash = new Guid(md5Hash);
            
            // The "/IRON-C" suffix is added only when a public key token or a GUID was found, so
            // bare-name inputs give a plain GUID.
            return $"{guidFromHash}{(fullIdentityInput.Contains("|") ? "/IRON-C" : "")}";
        }

        /// <summary>
        /// Resolves Assembly from the stack trace - finds first non-Microsoft, non-system assembly
        /// </summary>
        /// <returns>Calling assembly or null</returns>
        private static Assembly? ResolveCallingAssembly()
        {
            // Frame 0 is this method; frames from this library are excluded by the assembly
            // comparison below.
            var stackTrace = new StackTrace();
            
            // Walk through all frames to find first non-Microsoft, non-system assembly
            for (int frameIndex = 0; frameIndex < stackTrace.FrameCount; frameIndex++)
            {
                var stackFrame = stackTrace.GetFrame(frameIndex);
                var method = stackFrame.GetMethod();
                var declaringType = method?.DeclaringType;
                
                if (declaringType != null)
                {
                    var assembly = declaringType.Assembly;
                    var assemblyName = assembly.GetName().Name;
                    // The full name is checked with "System" with no dot, which also excludes
                    // names such as "SystemX"; the short-name checks use "System.".
                    var assemblyFullName = assembly.FullName ?? "";
                    
                    // Exclude our own, system and framework assemblies
                    bool isSystemOrFramework = 
                        assembly == typeof(crrxjeotww).Assembly || // Our own assembly
                        assemblyFullName.StartsWith("System") ||
                        assemblyName == "mscorlib" ||
                        assemblyName.StartsWith("System.") ||
                        assemblyName.StartsWith("Microsoft.") ||
                        assemblyName.StartsWith("WindowsBase") ||
                        assemblyName.StartsWith("PresentationCore") ||
                        assemblyName.StartsWith("PresentationFramework") ||
                        assemblyName.StartsWith("WindowsFormsIntegration") ||
                        assemblyName.StartsWith("AspNetCore") ||
                        assemblyName.StartsWith("Jab") ||
                        assemblyName.StartsWith("ZXing");
                    
                    if (!isSystemOrFramework)
                    {
                        // Found first library/application assembly - use this as the calling assembly
                        return assembly;
                    }
                }
            }
            
            return null; // Only system/Microsoft assemblies found
        }
        private static Assembly? callingAssembly = null; // Cached calling assembly
        private static readonly object syncRoot = new object(); // Lock object for thread-safe initialization

    }
}
