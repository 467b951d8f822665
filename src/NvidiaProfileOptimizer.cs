using System.Runtime.InteropServices;

namespace PubgLatencyOptimizer;

/// <summary>
/// Reads, applies, verifies and restores the NVIDIA driver's PUBG application profile through the
/// DRS functions of NVAPI (nvapi64.dll).
/// </summary>
internal static class NvidiaProfileOptimizer
{
    private const int SnapshotSchemaVersion = 2;
    internal const int LegacySchemaVersion = 1;
    private const string PubgApplicationName = "tslgame.exe";
    internal const uint PreferredPStateId = 0x1057EB71U;
    private const uint PreferMaximumPerformance = 1U;
    internal const uint ShaderDiskCacheId = 0x00198FFFU;
    private const uint ShaderDiskCacheOn = 1U;
    private const int DwordType = 0;

    private const int NvApiOk = 0;
    private const int NvApiNoImplementation = -3;
    private const int NvApiSettingNotFound = -160;
    private const int NvApiExecutableNotFound = -166;

    public static NvidiaOptimizedProfileProbeResult ProbeOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot)
    {
        try
        {
            using DrsSession session = DrsSession.Open();
            return Probe(session, snapshot);
        }
        catch (Exception exception) when (IsNvApiFailure(exception))
        {
            return Failed(exception, snapshot);
        }
    }

    public static NvidiaOptimizedProfileOperationResult VerifyOptimizedProfile(NvidiaPubgProfileSnapshot? snapshot)
    {
        try
        {
            using DrsSession session = DrsSession.Open();
            NvidiaOptimizedProfileProbeResult verification = Probe(session, snapshot);
            bool restoreRequired = snapshot != null && RestoreRequired(session, snapshot);
            return new NvidiaOptimizedProfileOperationResult(
                true, false, verification.DesiredStateApplied, restoreRequired, false, false,
                snapshot ?? verification.Snapshot, verification, NvApiOk, verification.Message);
        }
        catch (Exception exception) when (IsNvApiFailure(exception))
        {
            return FailedOperation(exception, snapshot);
        }
    }

    public static NvidiaOptimizedProfileOperationResult ApplyOptimizedProfile(NvidiaPubgProfileSnapshot snapshot)
    {
        DrsSession session;
        try
        {
            session = DrsSession.Open();
        }
        catch (Exception exception) when (IsNvApiFailure(exception))
        {
            return FailedOperation(exception, snapshot);
        }

        using (session)
        {
            bool changed = false;
            NvApiException? failure = null;
            try
            {
                foreach (NvidiaDrsSettingSnapshot setting in snapshot.Settings)
                {
                    uint desired = DesiredValue(setting.SettingId);
                    if (session.Read(setting.SettingId)?.EffectiveValue == desired)
                    {
                        continue;
                    }

                    session.Set(setting.SettingId, desired);
                    changed = true;
                }

                if (changed)
                {
                    session.Save();
                }

                // The saved values are read back from a fresh load of the driver settings.
                session.Reload();
                NvidiaOptimizedProfileProbeResult verification = Probe(session, snapshot);
                if (verification.DesiredStateApplied)
                {
                    return new NvidiaOptimizedProfileOperationResult(
                        true, changed, true, RestoreRequired(session, snapshot), false, false,
                        snapshot, verification, NvApiOk, verification.Message);
                }
            }
            catch (NvApiException exception)
            {
                failure = exception;
            }

            // A failed or unverified apply is undone from the snapshot before it is reported.
            string message = failure?.Message ?? "다시 읽은 값이 최고 성능 선호와 다릅니다";
            bool rollbackSucceeded = false;
            NvidiaOptimizedProfileProbeResult afterRollback;
            try
            {
                RestoreValues(session, snapshot);
                session.Reload();
                rollbackSucceeded = !RestoreRequired(session, snapshot);
                afterRollback = Probe(session, snapshot);
            }
            catch (NvApiException exception)
            {
                afterRollback = Failed(exception, snapshot);
                message += $"; 되돌리기 실패: {exception.Message}";
            }

            return new NvidiaOptimizedProfileOperationResult(
                false, changed && !rollbackSucceeded, false, !rollbackSucceeded, true, rollbackSucceeded,
                snapshot, afterRollback, failure?.Status ?? afterRollback.NvApiStatus,
                rollbackSucceeded ? $"{message} (원래 값으로 되돌림)" : message);
        }
    }

    public static NvidiaOptimizedProfileOperationResult RestoreOptimizedProfile(NvidiaPubgProfileSnapshot snapshot)
    {
        try
        {
            using DrsSession session = DrsSession.Open();
            bool changed = RestoreValues(session, snapshot);
            session.Reload();
            bool verified = !RestoreRequired(session, snapshot);
            NvidiaOptimizedProfileProbeResult verification = Probe(session, snapshot);
            return new NvidiaOptimizedProfileOperationResult(
                true, changed, verified, !verified, false, false, snapshot, verification, NvApiOk,
                verified ? "NVIDIA PUBG 프로필 원본 복원 확인" : "다시 읽은 값이 원본과 다릅니다");
        }
        catch (Exception exception) when (IsNvApiFailure(exception))
        {
            return FailedOperation(exception, snapshot);
        }
    }

    /// <summary>
    /// Restores the one setting an older build journaled, the power management mode.
    /// </summary>
    public static NvidiaProfileOperationResult Restore(NvidiaPreferredPStateSnapshot snapshot)
    {
        NvidiaPubgProfileSnapshot managed = new(
            LegacySchemaVersion,
            snapshot.ApplicationName,
            snapshot.ProfileName,
            [new NvidiaDrsSettingSnapshot(
                PreferredPStateId, DwordType, snapshot.EffectiveValue, 0U, snapshot.Location,
                snapshot.IsCurrentPredefined, false)]);
        NvidiaOptimizedProfileOperationResult result = RestoreOptimizedProfile(managed);
        NvidiaOptimizedProfileProbeResult probe = result.Verification;
        return new NvidiaProfileOperationResult(
            result.Success, result.Changed, result.Verified, result.RestoreRequired,
            result.RollbackAttempted, result.RollbackSucceeded, snapshot,
            new NvidiaProfileProbeResult(
                probe.Success, probe.NvApiAvailable, probe.ApplicationProfileFound,
                probe.DesiredStateApplied, snapshot, probe.NvApiStatus, probe.Message),
            result.NvApiStatus, result.Message);
    }

    /// <summary>
    /// Builds the current journal from an older one: the power management mode keeps the journaled
    /// original, the other settings, which older builds never changed, take their present values.
    /// </summary>
    public static bool TryUpgradeLegacySnapshot(
        NvidiaPreferredPStateSnapshot legacy,
        out NvidiaPubgProfileSnapshot? snapshot,
        out NvidiaOptimizedProfileProbeResult result)
    {
        snapshot = null;
        result = ProbeOptimizedProfile(null);
        if (!result.Success)
        {
            return false;
        }

        NvidiaPubgProfileSnapshot current = result.Snapshot;
        if (legacy.SchemaVersion != LegacySchemaVersion
            || !SameProfile(current, legacy.ApplicationName, legacy.ProfileName))
        {
            result = result with { Success = false, Message = "구버전 저널의 프로필이 현재 PUBG 프로필과 다릅니다" };
            return false;
        }

        snapshot = current with
        {
            Settings = current.Settings
                .Select(setting => setting.SettingId == PreferredPStateId
                    ? setting with
                    {
                        EffectiveValue = legacy.EffectiveValue,
                        Location = legacy.Location,
                        IsCurrentPredefined = legacy.IsCurrentPredefined
                    }
                    : setting)
                .ToList()
        };
        result = result with { Snapshot = snapshot };
        return true;
    }

    /// <summary>
    /// True when the older journal is exactly the alias of the power management entry in the newer
    /// one, so both describe one profile change.
    /// </summary>
    public static bool AreCompatibleJournals(NvidiaPubgProfileSnapshot profile, NvidiaPreferredPStateSnapshot pstate)
    {
        List<NvidiaDrsSettingSnapshot> power = profile.Settings
            .Where(static setting => setting.SettingId == PreferredPStateId)
            .ToList();
        return profile.SchemaVersion == SnapshotSchemaVersion
            && pstate.SchemaVersion == LegacySchemaVersion
            && SameProfile(profile, pstate.ApplicationName, pstate.ProfileName)
            && power.Count == 1
            && power[0].EffectiveValue == pstate.EffectiveValue
            && power[0].Location == pstate.Location
            && power[0].IsCurrentPredefined == pstate.IsCurrentPredefined;
    }

    private static NvidiaOptimizedProfileProbeResult Probe(DrsSession session, NvidiaPubgProfileSnapshot? snapshot)
    {
        NvidiaDrsSettingSnapshot power = session.Read(PreferredPStateId)
            ?? throw new NvApiException(NvApiSettingNotFound, "전원 관리 모드 설정 없음", true, true);
        NvidiaDrsSettingSnapshot? shaderCache = session.Read(ShaderDiskCacheId);
        bool shaderCacheEligible = shaderCache?.SettingType == DwordType;
        List<NvidiaDrsSettingSnapshot> current = shaderCacheEligible ? [power, shaderCache!] : [power];

        // With a journal the settings it holds are the managed ones; without one, those this
        // driver offers.
        IEnumerable<uint> managed = (snapshot?.Settings ?? current).Select(static setting => setting.SettingId);
        bool applied = managed.All(id => session.Read(id)?.EffectiveValue == DesiredValue(id));
        string message = !applied
            ? "NVIDIA PUBG 프로필이 최고 성능 선호 상태가 아닙니다"
            : shaderCacheEligible ? "최고 성능 선호·셰이더 캐시 적용" : "최고 성능 선호 적용";
        return new NvidiaOptimizedProfileProbeResult(
            true, true, true, shaderCacheEligible, applied,
            snapshot ?? new NvidiaPubgProfileSnapshot(SnapshotSchemaVersion, PubgApplicationName, session.ProfileName, current),
            NvApiOk, message);
    }

    private static bool RestoreValues(DrsSession session, NvidiaPubgProfileSnapshot snapshot)
    {
        bool changed = false;
        foreach (NvidiaDrsSettingSnapshot original in snapshot.Settings)
        {
            if (MatchesOriginal(original, session.Read(original.SettingId)))
            {
                continue;
            }

            // An own value is written back, a predefined one is reset to the driver's predefined
            // value, and a setting the profile did not hold goes back to inherited.
            if (original.HadCurrentProfileOverride)
            {
                session.Set(original.SettingId, original.EffectiveValue);
            }
            else if (original.HasCurrentProfileValue)
            {
                session.RestoreDefault(original.SettingId);
            }
            else
            {
                session.Delete(original.SettingId);
            }

            changed = true;
        }

        if (changed)
        {
            session.Save();
        }

        return changed;
    }

    private static bool RestoreRequired(DrsSession session, NvidiaPubgProfileSnapshot snapshot) =>
        snapshot.Settings.Any(original => !MatchesOriginal(original, session.Read(original.SettingId)));

    private static bool MatchesOriginal(NvidiaDrsSettingSnapshot original, NvidiaDrsSettingSnapshot? current)
    {
        if (original.HadCurrentProfileOverride)
        {
            return current is { HadCurrentProfileOverride: true } && current.EffectiveValue == original.EffectiveValue;
        }

        if (original.HasCurrentProfileValue)
        {
            return current is { HasCurrentProfileValue: true, IsCurrentPredefined: true };
        }

        return current is not { HasCurrentProfileValue: true };
    }

    private static uint DesiredValue(uint settingId) =>
        settingId == ShaderDiskCacheId ? ShaderDiskCacheOn : PreferMaximumPerformance;

    private static bool SameProfile(NvidiaPubgProfileSnapshot profile, string applicationName, string profileName) =>
        string.Equals(profile.ApplicationName, applicationName, StringComparison.OrdinalIgnoreCase)
        && string.Equals(profile.ProfileName, profileName, StringComparison.Ordinal);

    private static bool IsNvApiFailure(Exception exception) =>
        exception is NvApiException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException;

    private static NvidiaOptimizedProfileProbeResult Failed(Exception exception, NvidiaPubgProfileSnapshot? snapshot)
    {
        NvApiException? nvApi = exception as NvApiException;
        return new NvidiaOptimizedProfileProbeResult(
            false, nvApi?.ApiAvailable ?? false, nvApi?.ProfileFound ?? false, false, false, snapshot!,
            nvApi?.Status, nvApi?.Message ?? $"nvapi64.dll을 불러오지 못했습니다: {exception.Message}");
    }

    private static NvidiaOptimizedProfileOperationResult FailedOperation(Exception exception, NvidiaPubgProfileSnapshot? snapshot)
    {
        NvidiaOptimizedProfileProbeResult verification = Failed(exception, snapshot);
        // The driver state is unknown, so a held journal stays needed.
        return new NvidiaOptimizedProfileOperationResult(
            false, false, false, snapshot != null, false, false, snapshot!, verification,
            verification.NvApiStatus, verification.Message);
    }

    private static NvidiaProfileSettingLocation ToLocation(int location) => location switch
    {
        0 => NvidiaProfileSettingLocation.CurrentProfile,
        1 => NvidiaProfileSettingLocation.GlobalProfile,
        2 => NvidiaProfileSettingLocation.BaseProfile,
        _ => NvidiaProfileSettingLocation.DefaultProfile
    };

    private sealed class NvApiException(int status, string message, bool apiAvailable, bool profileFound)
        : Exception(message)
    {
        public int Status { get; } = status;
        public bool ApiAvailable { get; } = apiAvailable;
        public bool ProfileFound { get; } = profileFound;
    }

    /// <summary>
    /// One DRS session with the driver settings loaded and the PUBG application profile found.
    /// </summary>
    private sealed class DrsSession : IDisposable
    {
        private const uint InitializeId = 0x0150E828U;
        private const uint CreateSessionId = 0x0694D52EU;
        private const uint DestroySessionId = 0xDAD9CFF8U;
        private const uint LoadSettingsId = 0x375DBD6BU;
        private const uint SaveSettingsId = 0xFCBC7E14U;
        private const uint FindApplicationByNameId = 0xEEE566B2U;
        private const uint GetProfileInfoId = 0x61CD6FD6U;
        private const uint GetSettingId = 0x73BF8338U;
        private const uint SetSettingId = 0x577DD202U;
        private const uint DeleteProfileSettingId = 0xE4A26362U;
        private const uint RestoreProfileDefaultSettingId = 0x53F0381EU;

        // NVAPI_UNICODE_STRING_MAX UTF-16 units, and the V1 layouts of NVDRS_APPLICATION,
        // NVDRS_PROFILE and NVDRS_SETTING.
        private const int UnicodeStringBytes = 2048 * 2;
        private const int ApplicationSize = 12296;
        private const int ProfileSize = 4116;
        private const int ProfileNameOffset = 4;
        private const int SettingSize = 12320;
        private const int SettingIdOffset = 4100;
        private const int SettingTypeOffset = 4104;
        private const int SettingLocationOffset = 4108;
        private const int IsCurrentPredefinedOffset = 4112;
        private const int IsPredefinedValidOffset = 4116;
        private const int PredefinedValueOffset = 4120;
        private const int CurrentValueOffset = 8220;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitializeFunction();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateSessionFunction(out IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SessionFunction(IntPtr session);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int FindApplicationByNameFunction(IntPtr session, IntPtr applicationName, out IntPtr profile, IntPtr application);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ProfileStructFunction(IntPtr session, IntPtr profile, IntPtr data);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int GetSettingFunction(IntPtr session, IntPtr profile, uint settingId, IntPtr setting);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ProfileSettingFunction(IntPtr session, IntPtr profile, uint settingId);

        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr QueryInterface(uint id);

        private IntPtr _handle;

        public IntPtr Profile { get; private set; }

        public string ProfileName { get; private set; } = "";

        public static DrsSession Open()
        {
            // A missing library, entry point or GPU all mean NVAPI is not usable here.
            IntPtr initialize = QueryInterface(InitializeId);
            int status = initialize == IntPtr.Zero
                ? NvApiNoImplementation
                : Marshal.GetDelegateForFunctionPointer<InitializeFunction>(initialize)();
            if (status != NvApiOk)
            {
                throw new NvApiException(status, $"NvAPI_Initialize 실패 (NVAPI {status})", false, false);
            }

            var session = new DrsSession();
            session.Check(session.Function<CreateSessionFunction>(CreateSessionId)(out session._handle), "NvAPI_DRS_CreateSession");
            try
            {
                session.Load();
                return session;
            }
            catch
            {
                session.Dispose();
                throw;
            }
        }

        public void Reload() => Load();

        public void Save() =>
            Check(Function<SessionFunction>(SaveSettingsId)(_handle), "NvAPI_DRS_SaveSettings");

        /// <summary>
        /// The setting as the profile sees it (own or inherited), or null when the driver does not
        /// know the setting.
        /// </summary>
        public NvidiaDrsSettingSnapshot? Read(uint settingId)
        {
            IntPtr setting = Allocate(SettingSize, true);
            try
            {
                int status = Function<GetSettingFunction>(GetSettingId)(_handle, Profile, settingId, setting);
                if (status == NvApiSettingNotFound)
                {
                    return null;
                }

                Check(status, "NvAPI_DRS_GetSetting");
                return new NvidiaDrsSettingSnapshot(
                    settingId,
                    Marshal.ReadInt32(setting, SettingTypeOffset),
                    (uint)Marshal.ReadInt32(setting, CurrentValueOffset),
                    (uint)Marshal.ReadInt32(setting, PredefinedValueOffset),
                    ToLocation(Marshal.ReadInt32(setting, SettingLocationOffset)),
                    Marshal.ReadInt32(setting, IsCurrentPredefinedOffset) != 0,
                    Marshal.ReadInt32(setting, IsPredefinedValidOffset) != 0);
            }
            finally
            {
                Marshal.FreeHGlobal(setting);
            }
        }

        public void Set(uint settingId, uint value)
        {
            IntPtr setting = Allocate(SettingSize, true);
            try
            {
                Marshal.WriteInt32(setting, SettingIdOffset, unchecked((int)settingId));
                Marshal.WriteInt32(setting, SettingTypeOffset, DwordType);
                Marshal.WriteInt32(setting, CurrentValueOffset, unchecked((int)value));
                Check(Function<ProfileStructFunction>(SetSettingId)(_handle, Profile, setting), "NvAPI_DRS_SetSetting");
            }
            finally
            {
                Marshal.FreeHGlobal(setting);
            }
        }

        public void Delete(uint settingId)
        {
            int status = Function<ProfileSettingFunction>(DeleteProfileSettingId)(_handle, Profile, settingId);
            if (status != NvApiSettingNotFound)
            {
                Check(status, "NvAPI_DRS_DeleteProfileSetting");
            }
        }

        public void RestoreDefault(uint settingId) =>
            Check(Function<ProfileSettingFunction>(RestoreProfileDefaultSettingId)(_handle, Profile, settingId),
                "NvAPI_DRS_RestoreProfileDefaultSetting");

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                Function<SessionFunction>(DestroySessionId)(_handle);
            }
        }

        private void Load()
        {
            Profile = IntPtr.Zero;
            Check(Function<SessionFunction>(LoadSettingsId)(_handle), "NvAPI_DRS_LoadSettings");

            IntPtr name = Allocate(UnicodeStringBytes, false);
            IntPtr application = Allocate(ApplicationSize, true);
            try
            {
                char[] characters = (PubgApplicationName + "\0").ToCharArray();
                Marshal.Copy(characters, 0, name, characters.Length);
                int status = Function<FindApplicationByNameFunction>(FindApplicationByNameId)(
                    _handle, name, out IntPtr profile, application);
                if (status == NvApiExecutableNotFound)
                {
                    throw new NvApiException(status, $"PUBG 응용 프로필({PubgApplicationName}) 없음", true, false);
                }

                Check(status, "NvAPI_DRS_FindApplicationByName");
                Profile = profile;
            }
            finally
            {
                Marshal.FreeHGlobal(name);
                Marshal.FreeHGlobal(application);
            }

            IntPtr info = Allocate(ProfileSize, true);
            try
            {
                Check(Function<ProfileStructFunction>(GetProfileInfoId)(_handle, Profile, info), "NvAPI_DRS_GetProfileInfo");
                ProfileName = Marshal.PtrToStringUni(info + ProfileNameOffset) ?? "";
            }
            finally
            {
                Marshal.FreeHGlobal(info);
            }
        }

        private T Function<T>(uint id) where T : Delegate
        {
            IntPtr pointer = QueryInterface(id);
            if (pointer == IntPtr.Zero)
            {
                Check(NvApiNoImplementation, $"NVAPI 0x{id:X8}");
            }

            return Marshal.GetDelegateForFunctionPointer<T>(pointer);
        }

        private void Check(int status, string function)
        {
            if (status != NvApiOk)
            {
                throw new NvApiException(status, $"{function} 실패 (NVAPI {status})", true, Profile != IntPtr.Zero);
            }
        }

        /// <summary>
        /// Zeroed native memory; a versioned NVAPI struct gets its version word (size | 1 << 16).
        /// </summary>
        private static IntPtr Allocate(int size, bool versioned)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, buffer, size);
            if (versioned)
            {
                Marshal.WriteInt32(buffer, 0, size | (1 << 16));
            }

            return buffer;
        }
    }
}
