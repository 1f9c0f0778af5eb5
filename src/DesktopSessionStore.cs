/*
 * Keeps one session token in the Windows credential store as a generic credential under a fixed
 * target name, through the advapi32 credential functions. Load reads and decodes the stored UTF-8
 * bytes, and Save writes them or, for a null or empty token, deletes the entry. Both accept at
 * most 2400 bytes, and both do nothing when the native library or its entry points are missing,
 * Load then returning null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ToDoBattle
{
    internal static class DesktopSessionStore
    {
        private const string Target = "GarriZa/TO DO BATTLE/device-session";
        private const uint Generic = 1;

        /// <summary>
        /// Field order and types follow the native CREDENTIAL layout that CredRead returns and
        /// CredWrite reads, so they must not be reordered.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NativeCredential
        {
            public uint flags;
            public uint type;
            [MarshalAs(UnmanagedType.LPWStr)] public string target;
            [MarshalAs(UnmanagedType.LPWStr)] public string comment;
            public System.Runtime.InteropServices.ComTypes.FILETIME time;
            public uint length;
            public IntPtr bytes;
            public uint persist;
            public uint count;
            public IntPtr attributes;
            public IntPtr alias;
            [MarshalAs(UnmanagedType.LPWStr)] public string user;
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredRead(string name, uint type, uint flags, out IntPtr address);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredWrite(ref NativeCredential credential, uint flags);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CredDelete(string name, uint type, uint flags);
        [DllImport("advapi32.dll")]
        private static extern void CredFree(IntPtr credential);

        /// <summary>
        /// Returns null when no entry exists, when the stored blob is empty or larger than 2400
        /// bytes, or when the credential API is unavailable.
        /// </summary>
        public static string Load()
        {
            try
            {
                IntPtr address;
                if (!CredRead(Target, Generic, 0, out address))
                {
                    return null;
                }
                try
                {
                    // The structure is copied out, but bytes still points into the native buffer,
                    // so the blob is copied before CredFree runs in finally.
                    var native = Marshal.PtrToStructure<NativeCredential>(address);
                    if (native.length == 0 || native.length > 2400)
                    {
                        return null;
                    }
                    var bytes = new byte[native.length];
                    Marshal.Copy(native.bytes, bytes, 0, bytes.Length);
                    return Encoding.UTF8.GetString(bytes);
                }
                finally
                {
                    CredFree(address);
                }
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// A token over 2400 UTF-8 bytes is not written, and any value stored earlier stays as it
        /// was.
        /// </summary>
        public static void Save(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token))
                {
                    CredDelete(Target, Generic, 0);
                    return;
                }
                var bytes = Encoding.UTF8.GetBytes(token);
                if (bytes.Length > 2400)
                {
                    return;
                }
                // The blob lives in unmanaged memory because the native structure carries only a
                // pointer and a length.
                IntPtr blob = Marshal.AllocHGlobal(bytes.Length);
                try
                {
                    Marshal.Copy(bytes, 0, blob, bytes.Length);
                    var credential = new NativeCredential
                    {
                        type = Generic,
                        target = Target,
                        length = (uint)bytes.Length,
                        bytes = blob,
                        persist = 2,
                        user = "GarriZa"
                    };
                    CredWrite(ref credential, 0);
                }
                finally
                {
                    // The token bytes are zeroed in the managed array and then copied over the
                    // unmanaged blob, so neither buffer keeps them once this call returns.
                    Array.Clear(bytes, 0, bytes.Length);
                    Marshal.Copy(bytes, 0, blob, bytes.Length);
                    Marshal.FreeHGlobal(blob);
                }
            }
            catch (DllNotFoundException)
            {
            }
            catch (EntryPointNotFoundException)
            {
                // The local session cannot be stored by this operating system.
            }
        }
    }
}
