/*
 * Checks whether a file on disk has a valid embedded Authenticode signature and a signing
 * certificate that names the expected publisher. IsTrustedMicrosoftFile first calls
 * VerifyEmbeddedSignature, which runs WinVerifyTrust. Only if that passes does it read the signer
 * certificate and match its name. The interop structs are built in managed code, copied into
 * unmanaged CoTaskMem blocks for the call, and freed afterwards.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace GalriRel.Installer.Services;

public static class AuthenticodeService
{
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static bool IsTrustedMicrosoftFile(string path)
    {
        // A missing file or a rejected signature returns false before any certificate is read, so
        // CreateFromSignedFile only sees files that WinVerifyTrust accepted.
        if (!File.Exists(path) || !VerifyEmbeddedSignature(path)) return false;

        try
        {
            using X509Certificate2 certificate = new(X509Certificate.CreateFromSignedFile(path));
            return certificate.Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase) ||
                   certificate.GetNameInfo(X509NameType.SimpleName, false)
                       .Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            // Any exception while reading the certificate counts as untrusted instead of
            // propagating.
            return false;
        }
    }

    private static bool VerifyEmbeddedSignature(string filePath)
    {
        // WinTrustFileInfo holds the path as a raw pointer, so the string is copied to unmanaged
        // memory and released in the finally block.
        IntPtr filePathPtr = Marshal.StringToCoTaskMemUni(filePath);
        WinTrustFileInfo fileInfo = new()
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
            FilePath = filePathPtr,
            FileHandle = IntPtr.Zero,
            KnownSubject = IntPtr.Zero
        };

        IntPtr fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
        // WinTrustData refers to the file info by pointer, so the struct is marshalled into its
        // own unmanaged block.
        Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

        WinTrustData trustData = new()
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
            UIChoice = 2, // WTD_UI_NONE
            RevocationChecks = 0, // WTD_REVOKE_NONE
            UnionChoice = 1, // WTD_CHOICE_FILE
            FileInfo = fileInfoPtr,
            StateAction = 0, // WTD_STATEACTION_IGNORE
            ProvFlags = 0x00000010, // WTD_REVOCATION_CHECK_NONE
            UIContext = 0
        };

        try
        {
            Guid actionId = WintrustActionGenericVerifyV2;
            // Only a zero return counts as verified, and every error code yields false. The ignore
            // state action keeps no state data that would need a closing call.
            return WinVerifyTrust(IntPtr.Zero, ref actionId, ref trustData) == 0;
        }
        finally
        {
            // Both blocks are freed even when the call throws.
            Marshal.FreeCoTaskMem(fileInfoPtr);
            Marshal.FreeCoTaskMem(filePathPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public IntPtr FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SIPClientData;
        public uint UIChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr URLReference;
        public uint ProvFlags;
        public uint UIContext;
    }
}
