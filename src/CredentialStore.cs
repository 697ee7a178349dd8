/*
 * Keeps the device token in the Windows Credential Manager under one fixed target, through
 * P/Invoke to advapi32. Read and Delete do nothing off Windows. Read returns null when the entry
 * is missing or empty, and Write replaces any existing entry for the target.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace StoreStatus.Windows;

public sealed class CredentialStore
{
    private const string Target = "Ralnerio.StoreStatus.DeviceToken";
    public static CredentialStore Instance { get; } = new();

    /// <summary>
    /// Field order and types mirror the native CREDENTIALW layout so the marshaller can copy the
    /// structure in both directions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags, Type; public string TargetName, Comment; public long LastWritten;
        public uint CredentialBlobSize; public IntPtr CredentialBlob;
        public uint Persist, AttributeCount; public IntPtr Attributes; public string TargetAlias, UserName;
    }

    [DllImport("advapi32", EntryPoint = "CredWriteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);
    [DllImport("advapi32", EntryPoint = "CredReadW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);
    [DllImport("advapi32", EntryPoint = "CredDeleteW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr buffer);

    public string? Read()
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Type 1 is a generic credential, and the same type is used for write and delete.
        if (!CredRead(Target, 1, 0, out var ptr)) return null;
        try {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            // The blob size is in bytes and the text is UTF-16, so the size is halved to get a
            // character count; a 12-byte blob yields 6 characters.
            return credential.CredentialBlobSize == 0 ? null : Marshal.PtrToStringUni(credential.CredentialBlob, (int)credential.CredentialBlobSize / 2);
        } finally { CredFree(ptr); }
    }

    public void Write(string value)
    {
        var data = Encoding.Unicode.GetBytes(value);
        // Unmanaged copy of the UTF-16 bytes, freed in finally whether or not the write succeeds.
        var blob = Marshal.AllocCoTaskMem(data.Length);
        try {
            Marshal.Copy(data, 0, blob, data.Length);
            var credential = new CREDENTIAL { Type = 1, TargetName = Target, CredentialBlobSize = (uint)data.Length, CredentialBlob = blob, Persist = 2, UserName = Environment.UserName };
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        } finally { Marshal.FreeCoTaskMem(blob); }
    }

    public void Delete()
    {
        if (OperatingSystem.IsWindows()) CredDelete(Target, 1, 0);
    }
}
