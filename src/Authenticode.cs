using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DriverUpdater;

/// <summary>
/// Checks a file's Authenticode signature with WinTrust and reads the name of its signer.
/// </summary>
static class Authenticode
{
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy for files.
    /// </summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    const int WtdUiNone = 2;
    const int WtdRevokeWholeChain = 1;
    const int WtdChoiceFile = 1;
    const int WtdStateActionVerify = 1;
    const int WtdStateActionClose = 2;

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern IntPtr WTHelperGetProvSignerFromChain(
        IntPtr providerData, int signerIndex, bool counterSigner, int counterSignerIndex);

    /// <summary>
    /// Field order and sizes must follow WINTRUST_DATA exactly, since WinVerifyTrust reads it
    /// through a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WinTrustData
    {
        public int StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public int UIChoice;
        public int RevocationChecks;
        public int UnionChoice;
        public IntPtr FileInfo;
        public int StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public int ProvFlags;
        public int UIContext;
        public IntPtr SignatureSettings;
    }

    /// <summary>
    /// FilePath is marshalled as a UTF-16 pointer, matching WINTRUST_FILE_INFO's wide string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct WinTrustFileInfo
    {
        public int StructSize;
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    // CRYPT_PROVIDER_CERT and CRYPT_PROVIDER_SGNR, declared only as far as the leaf certificate is wanted
    [StructLayout(LayoutKind.Sequential)]
    struct CryptProviderCert
    {
        public int StructSize;
        public IntPtr CertContext;
    }

    [StructLayout(LayoutKind.Sequential)]
    struct CryptProviderSigner
    {
        public int StructSize;
        public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf;
        public int CertChainCount;
        public IntPtr CertChain;
    }

    /// <summary>
    /// True only for a verified signer whose name starts with the company name, ignoring case, as
    /// "Advanced Micro Devices, Inc." does "Advanced Micro Devices"; a rejected or unsigned file
    /// gives null, which compares false.
    /// </summary>
    public static bool IsSignedBy(string path, string company) =>
        VerifiedSignerName(path)?.StartsWith(company, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// The signer's certificate name when WinVerifyTrust accepts the file, with revocation
    /// checked for the whole chain; otherwise null.
    /// </summary>
    static string? VerifiedSignerName(string path)
    {
        var file = new WinTrustFileInfo { StructSize = Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        IntPtr fileInfo = Marshal.AllocHGlobal(file.StructSize);
        // StructureToPtr allocates the path string; DestroyStructure below frees it before the
        // block itself is freed.
        Marshal.StructureToPtr(file, fileInfo, fDeleteOld: false);
        try
        {
            var data = new WinTrustData
            {
                StructSize = Marshal.SizeOf<WinTrustData>(),
                UIChoice = WtdUiNone,
                RevocationChecks = WtdRevokeWholeChain,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfo,
                StateAction = WtdStateActionVerify,
            };
            var action = GenericVerifyV2;
            // A return value of zero means the file is trusted; only then is the state data read
            // for the signer.
            string? name = WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0 ? SignerName(data.StateData) : null;
            // The close call releases the state data opened by the verify call, and must run
            // whether or not verification passed.
            data.StateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            return name;
        }
        finally
        {
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfo);
            Marshal.FreeHGlobal(fileInfo);
        }
    }

    static string? SignerName(IntPtr stateData)
    {
        IntPtr provData = WTHelperProvDataFromStateData(stateData);
        // Signer index 0 is the primary signer, not a countersigner.
        IntPtr sgnr = WTHelperGetProvSignerFromChain(provData, 0, false, 0);
        var signer = Marshal.PtrToStructure<CryptProviderSigner>(sgnr);
        // The first certificate of the signer's chain is the leaf.
        var leaf = Marshal.PtrToStructure<CryptProviderCert>(signer.CertChain);
        using var cert = new X509Certificate2(leaf.CertContext);
        return cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
    }
}
