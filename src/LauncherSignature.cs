using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Mamluk.Launcher {
    /// <summary>
    /// Whether a file is signed, and by whom - Windows' own check on a signature, and the
    /// reading of the certificate inside one.
    /// </summary>
    internal static class LauncherSignature {
        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2 - Authenticode verification.</summary>
        static readonly Guid VerifyGenericAction = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        const uint UiNone = 2;                 // WTD_UI_NONE
        const uint RevokeNone = 0;             // WTD_REVOKE_NONE
        const uint ChoiceFile = 1;             // WTD_CHOICE_FILE
        const uint StateIgnore = 0;            // WTD_STATEACTION_IGNORE

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);

        /// <summary>Only a validly signed file whose publisher is the one already running may
        /// take its place. A running launcher that is not signed may be replaced by any file.</summary>
        public static bool MayReplace(string running, string fresh) {
            string publisher = PublisherOf(running);
            // && binds tighter than ||, so this reads: unsigned running file, or (same publisher
            // and a valid signature).
            return publisher == null || publisher == PublisherOf(fresh) && IsValidlySigned(fresh);
        }

        /// <summary>The subject of the certificate a file is signed with, or null if it is
        /// not signed at all. Says who it claims to be - whether to believe that is
        /// IsValidlySigned's job.</summary>
        public static string PublisherOf(string path) {
            try {
                // An unsigned file makes this throw a CryptographicException, which becomes null
                // below.
                using (X509Certificate signer = X509Certificate.CreateFromSignedFile(path))
                using (X509Certificate2 certificate = new X509Certificate2(signer)) {
                    return certificate.Subject;
                }
            } catch (System.Security.Cryptography.CryptographicException) {
                return null;
            }
        }

        static bool IsValidlySigned(string path) {
            // Unmanaged memory for the structure and the UTF-16 path. Each is freed with its
            // matching call in finally.
            IntPtr filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
            IntPtr pathPointer = Marshal.StringToCoTaskMemUni(path);
            try {
                // The native structures carry their own size in the first field. false because the
                // block is fresh and holds nothing to release.
                Marshal.StructureToPtr(new FileInfo { Size = (uint)Marshal.SizeOf<FileInfo>(), FilePath = pathPointer },
                                       filePointer, false);
                var data = new TrustData {
                    Size = (uint)Marshal.SizeOf<TrustData>(),
                    UiChoice = UiNone,
                    RevocationChecks = RevokeNone,
                    UnionChoice = ChoiceFile,
                    File = filePointer,
                    StateAction = StateIgnore
                };
                Guid action = VerifyGenericAction;
                // Zero is the only success; any other result counts as not validly signed.
                return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
            } finally {
                Marshal.FreeCoTaskMem(pathPointer);
                Marshal.FreeHGlobal(filePointer);
            }
        }

        /// <summary>
        /// Sequential layout: the field order must match the native WINTRUST_FILE_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct FileInfo {
            public uint Size;
            public IntPtr FilePath;
            public IntPtr FileHandle;
            public IntPtr KnownSubject;
        }

        /// <summary>
        /// Field order must match the native WINTRUST_DATA, which WinVerifyTrust reads through the
        /// reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct TrustData {
            public uint Size;
            public IntPtr PolicyCallbackData;
            public IntPtr SipClientData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public IntPtr File;
            public uint StateAction;
            public IntPtr StateData;
            public IntPtr UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
            public IntPtr SignatureSettings;
        }
    }
}
