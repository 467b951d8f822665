/*
 * Plain data records that store the earlier state of registry values, network adapter properties
 * and power management, global offload settings, power plan values and boot configuration entries.
 * Each record pairs what was there before with, in some cases, the value that was written. The
 * registry record also keeps its written value as separate kind, number, text and base64 fields.
 * SetAppliedValue fills exactly one of those fields, and TryGetAppliedValue rebuilds a typed value
 * only when that same single-field shape holds.
 */
using System;
using Microsoft.Win32;

namespace PubgLatencyOptimizer;

internal sealed class RegistryValueBackupSetting
{
    public string Category { get; set; } = "";
    public string Hive { get; set; } = "";
    public string KeyPath  { get; set; } = "";
    public string Name     { get; set; } = "";
    public string Kind     { get; set; } = "";
    public bool   Exists   { get; set; }
    public int    DwordValue { get; set; }
    public long   LongValue  { get; set; }
    public string StringValue { get; set; } = "";
    public List<string> StringValues { get; set; } = new List<string>();
    public string BytesValue { get; set; } = "";

    public string AppliedKind        { get; set; } = "";
    public int    AppliedDwordValue  { get; set; }
    public string AppliedStringValue { get; set; } = "";
    public string AppliedBytesValue  { get; set; } = "";

    /// <summary>
    /// True only while all four applied fields hold their defaults. A DWord written as 0 still
    /// counts as a payload, because AppliedKind is then "DWord" rather than empty.
    /// </summary>
    internal bool HasNoAppliedValuePayload()
    {
        return AppliedKind == ""
            && AppliedDwordValue == 0
            && AppliedStringValue == ""
            && AppliedBytesValue == "";
    }

    /// <summary>
    /// Only DWord, String and Binary are accepted, matched case-insensitively against the enum
    /// names. Each kind requires the fields it does not use to be zero or empty, so a mixed payload
    /// fails rather than being guessed at.
    /// </summary>
    internal bool TryGetAppliedValue(out RegistryValueKind kind, out object value)
    {
        kind = RegistryValueKind.Unknown;
        value = null;
        // The setters are public and can store null, so this check comes first to keep the Length
        // calls below from throwing.
        if (AppliedKind == null || AppliedStringValue == null || AppliedBytesValue == null)
        {
            return false;
        }

        if (AppliedKind.Equals(nameof(RegistryValueKind.DWord), StringComparison.OrdinalIgnoreCase))
        {
            // For example, AppliedKind "dword" with AppliedStringValue "x" returns false even
            // though the kind matches.
            if (AppliedStringValue.Length != 0 || AppliedBytesValue.Length != 0)
            {
                return false;
            }
            kind = RegistryValueKind.DWord;
            value = AppliedDwordValue;
            return true;
        }

        if (AppliedKind.Equals(nameof(RegistryValueKind.String), StringComparison.OrdinalIgnoreCase))
        {
            // String payloads are capped at 65536 characters.
            if (AppliedDwordValue != 0 || AppliedBytesValue.Length != 0 || AppliedStringValue.Length > 65536)
            {
                return false;
            }
            kind = RegistryValueKind.String;
            value = AppliedStringValue;
            return true;
        }

        // Every kind other than the three above also ends up here and fails. The 131072-character
        // base64 cap allows at most 98304 decoded bytes.
        if (!AppliedKind.Equals(nameof(RegistryValueKind.Binary), StringComparison.OrdinalIgnoreCase)
            || AppliedDwordValue != 0
            || AppliedStringValue.Length != 0
            || AppliedBytesValue.Length > 131072)
        {
            return false;
        }

        try
        {
            byte[] bytes = Convert.FromBase64String(AppliedBytesValue);
            // Re-encoding must reproduce the stored text exactly. Base64 that decodes but is not
            // in the form ToBase64String would produce is rejected.
            if (!Convert.ToBase64String(bytes).Equals(AppliedBytesValue, StringComparison.Ordinal))
            {
                return false;
            }
            kind = RegistryValueKind.Binary;
            value = bytes;
            return true;
        }
        catch (FormatException)
        {
            // Both out values are reset so that a decode failure leaves the same results as any
            // other rejection.
            kind = RegistryValueKind.Unknown;
            value = null;
            return false;
        }
    }

    /// <summary>
    /// All applied fields are cleared before one is set, which keeps the single-field shape that
    /// TryGetAppliedValue checks. The kind is stored by its enum name.
    /// </summary>
    internal void SetAppliedValue(RegistryValueKind kind, object value)
    {
        AppliedKind = kind.ToString();
        AppliedDwordValue = 0;
        AppliedStringValue = "";
        AppliedBytesValue = "";

        switch (kind)
        {
            case RegistryValueKind.DWord when value is int dword:
                AppliedDwordValue = dword;
                return;
            case RegistryValueKind.String when value is string text:
                AppliedStringValue = text;
                return;
            case RegistryValueKind.Binary when value is byte[] bytes:
                AppliedBytesValue = Convert.ToBase64String(bytes);
                return;
        }

        // Reached when the kind is unsupported or the value's type does not match it, such as a
        // DWord passed a long. Clearing the kind leaves the record in the no-payload state before
        // the exception is thrown.
        AppliedKind = "";
        throw new ArgumentException("지원하지 않는 레지스트리 적용값 형식입니다.", nameof(value));
    }
}

internal sealed class AdapterPropertyBackupSetting
{
    public string Name { get; set; } = "";
    public string AdapterId { get; set; } = "";
    public string DriverFingerprint { get; set; } = "";
    public string RegistryKeyword { get; set; } = "";
    public string RegistryValue { get; set; } = "";
    public string AppliedRegistryValue { get; set; } = "";
}

internal sealed class AdapterPowerManagementBackupSetting
{
    public string Name { get; set; } = "";
    public string AdapterId { get; set; } = "";
    public string DriverFingerprint { get; set; } = "";
    public string SelectiveSuspend { get; set; } = "";
    public string AllowComputerToTurnOffDevice { get; set; } = "";
}

internal sealed class OffloadGlobalBackupSetting
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

internal sealed class PowerSettingBackupSetting
{
    public string Scheme   { get; set; } = "SCHEME_CURRENT";
    public string Subgroup { get; set; } = "";
    public string Setting  { get; set; } = "";
    public int    AcValue  { get; set; }
}

internal sealed class BcdBackupSetting
{
    public string Category { get; set; } = "";
    public string Name     { get; set; } = "";
    public string Value    { get; set; } = "";
    /// <summary>
    /// Separates an entry that was absent from one that existed with an empty Value.
    /// </summary>
    public bool   HadValue { get; set; }
}
