/*
 * Runs the tray program's command-line service-control verbs: starting or stopping the Windows
 * service, switching the failover and traffic runtime modes, issuing, reissuing or revoking a
 * customer pairing code, and enrolling a host from a code file. The TryParse methods accept only
 * an exact argument shape. Each public Execute method wraps its core in
 * ExecuteSerializedServiceControl, which takes the online-update, setup and service-control global
 * mutexes in that order before the work runs, and the pairing and enrollment cores also take a
 * controller-rotation mutex without waiting. New configuration is written by the service
 * executable run as a child helper into temporary files, then the service is stopped, the new file
 * is moved into place and the service is restarted. On failure the cores undo the steps they had
 * completed, log to the Windows event log and return an integer exit code.
 */
using System.Diagnostics;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PritaLio.Tray;

internal static class ServiceControlCommand
{
    /// <summary>
    /// Name used for ServiceController, for sc.exe config and as the event log source in
    /// WriteControlDiagnostic.
    /// </summary>
    internal const string ServiceName = "PritaLioAgent";
    internal const string EnableArgument = "--vpn-enable";
    internal const string DisableArgument = "--vpn-disable";
    /// <summary>
    /// Returned by ExecuteCore when enabling finds no protected agent configuration file, so
    /// callers can tell this apart from the generic failure code 1.
    /// </summary>
    internal const int EndpointConfigurationMissingExitCode = 3;
    internal const string FailoverModeArgument = "--failover-mode";
    internal const string AutoFallbackMode = "auto-fallback";
    internal const string LeakProtectionMode = "leak-protection";
    // Traffic-mode command contract: mutually exclusive runtime modes.
    // 트래픽 모드 명령 계약: 두 runtime mode는 동시에 활성화되지 않음.
    internal const string TrafficModeArgument = "--traffic-mode";
    internal const string WholeDeviceMode = "whole-device";
    internal const string Aion2OnlyMode = "aion2-only";
    internal const string CreateCustomerCodeArgument = "--create-customer-code";
    internal const string RecoverStalePairArgument = "--recover-stale-pair";
    internal const string RevokeCustomerPairArgument = "--revoke-customer-pair";
    internal const string EnrollHostCodeFileArgument = "--enroll-host-code-file";
    /// <summary>
    /// Returned by ExecuteSerializedServiceControl when any of its three mutexes cannot be taken in
    /// time.
    /// </summary>
    internal const int MachineMutationBusyExitCode = 4;
    /// <summary>
    /// Returned by the customer-code command only when the caller's result file could not be
    /// opened, so no error JSON could be written into it.
    /// </summary>
    internal const int CommandFileInvalidExitCode = 5;
    /// <summary>
    /// Shared with the helper process: RunServiceHelper maps a helper exit code of 42 to
    /// HostUpdateRequiredException, and host enrollment passes it back out as its own exit code.
    /// </summary>
    internal const int HostUpdateRequiredExitCode = 42;
    /// <summary>
    /// The Global prefix places these mutexes in the machine-wide kernel namespace, so processes in
    /// different logon sessions contend for the same lock.
    /// </summary>
    internal const string OnlineUpdateMutexName = "Global\\CyneLio.OnlineUpdate.v1";
    internal const string SetupMutexName = "Global\\CyneLio.Setup.v1";
    /// <summary>
    /// Holds the pair ID of the customer connection currently installed, as a JSON object with a
    /// single pairId string.
    /// </summary>
    private const string ActivePairStateFileName = "active-controller-pair.json";
    internal const string ServiceControlMutexName = "Global\\CyneLio.ServiceControl.v1";
    /// <summary>
    /// Read and written in the 64-bit registry view under HKLM; HostEnrolled counts as set only
    /// when it holds the integer 1.
    /// </summary>
    private const string ProductRegistryPath = @"SOFTWARE\CyneLio";
    private const string HostEnrolledRegistryValue = "HostEnrolled";

    /// <summary>
    /// Accepts exactly one argument, compared case-sensitively: "--vpn-enable" gives true and
    /// "--vpn-disable" gives false. Any other value or argument count returns false with enable
    /// left false.
    /// </summary>
    public static bool TryParse(string[] args, out bool enable)
    {
        enable = false;
        if (args.Length != 1)
            return false;

        if (args[0].Equals(EnableArgument, StringComparison.Ordinal))
        {
            enable = true;
            return true;
        }
        if (args[0].Equals(DisableArgument, StringComparison.Ordinal))
            return true;
        return false;
    }

    /// <summary>
    /// The flag is compared ignoring case but the value is compared exactly, so "--FAILOVER-MODE
    /// auto-fallback" parses while "--failover-mode Auto-Fallback" does not.
    /// </summary>
    public static bool TryParseFailoverMode(string[] args, out string mode)
    {
        mode = string.Empty;
        if (args.Length != 2 ||
            !args[0].Equals(FailoverModeArgument, StringComparison.OrdinalIgnoreCase) ||
            (args[1] != AutoFallbackMode && args[1] != LeakProtectionMode))
        {
            return false;
        }

        mode = args[1];
        return true;
    }

    /// <summary>
    /// Same shape as TryParseFailoverMode: exactly two arguments, a case-insensitive flag and one
    /// of the two traffic-mode values compared exactly; on failure mode stays empty.
    /// </summary>
    public static bool TryParseTrafficMode(string[] args, out string mode)
    {
        mode = string.Empty;
        if (args.Length != 2 ||
            !args[0].Equals(TrafficModeArgument, StringComparison.OrdinalIgnoreCase) ||
            (args[1] != WholeDeviceMode && args[1] != Aion2OnlyMode))
        {
            return false;
        }

        mode = args[1];
        return true;
    }

    /// <summary>
    /// Accepts three arguments (flag, result path, access-token path), or four when the fourth is
    /// exactly "--recover-stale-pair". The paths are not checked here, only later when the command
    /// opens them.
    /// </summary>
    public static bool TryParseCreateCustomerCode(
        string[] args,
        out string resultPath,
        out string accessTokenPath,
        out bool recoverStalePair)
    {
        resultPath = string.Empty;
        accessTokenPath = string.Empty;
        recoverStalePair = false;
        // Example: four arguments ending in "--Recover-Stale-Pair" fail, because the optional
        // flag, unlike the leading one, is compared exactly.
        if ((args.Length != 3 && args.Length != 4) ||
            (args.Length == 4 && args[3] != RecoverStalePairArgument) ||
            !args[0].Equals(CreateCustomerCodeArgument, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        resultPath = args[1];
        accessTokenPath = args[2];
        recoverStalePair = args.Length == 4;
        return true;
    }

    /// <summary>
    /// Two arguments: the flag, compared ignoring case, and the access-token path taken as given.
    /// </summary>
    public static bool TryParseRevokeCustomerPair(string[] args, out string accessTokenPath)
    {
        accessTokenPath = string.Empty;
        if (args.Length != 2 || !args[0].Equals(RevokeCustomerPairArgument, StringComparison.OrdinalIgnoreCase))
            return false;
        accessTokenPath = args[1];
        return true;
    }

    /// <summary>
    /// Two arguments: the flag and the path of the host code file, which enrollment later
    /// validates, hands to the helper and deletes.
    /// </summary>
    public static bool TryParseEnrollHostCodeFile(string[] args, out string codePath)
    {
        codePath = string.Empty;
        if (args.Length != 2 || !args[0].Equals(EnrollHostCodeFileArgument, StringComparison.OrdinalIgnoreCase))
            return false;
        codePath = args[1];
        return true;
    }

    /// <summary>
    /// recoverStalePair lets a failed reissue of the current pair fall through to creating a fresh
    /// pair when StalePairRecovery agrees.
    /// </summary>
    public static int ExecuteCreateCustomerCode(
        string resultPath,
        string accessTokenPath,
        bool recoverStalePair = false) =>
        ExecuteSerializedServiceControl("customer-code creation", () =>
            ExecuteCreateCustomerCodeCore(resultPath, accessTokenPath, recoverStalePair));

    /// <summary>
    /// Either reissues a code for the pair already recorded in the active-pair state, leaving the
    /// service untouched, or creates a new pair whose protected configuration replaces the active
    /// one. The new-pair path stops the service, backs up the active config and promotes the
    /// helper's pending config. It then starts the service with automatic startup, records the new
    /// pair ID and copies the result to the caller. The old pair is revoked afterwards only when it
    /// differs from the new one and was not stale-recovered.
    /// </summary>
    private static int ExecuteCreateCustomerCodeCore(
        string resultPath,
        string accessTokenPath,
        bool recoverStalePair)
    {
        // This is a zero-wait acquire: if another pairing, revocation or enrollment holds the
        // rotation mutex, the command returns 1 at once. The finally block that releases the mutex
        // is entered only after a successful acquire.
        using var rotationMutex = new Mutex(false, "Global\\CyneLio.ControllerRotation.v1");
        if (!TryAcquire(rotationMutex)) return 1;
        var commonApplicationDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyneLio");
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "CyneLio");
        var serviceExecutable = Path.Combine(installRoot, "CyneLio.Service.exe");
        var controllerConfig = Path.Combine(commonApplicationDataPath, "controller-config.dpapi");
        var activeConfig = Path.Combine(commonApplicationDataPath, "agent-config.dpapi");
        // The "N" format yields 32 hex digits without dashes, so each run gets its own pending,
        // result and backup file names.
        var token = Guid.NewGuid().ToString("N");
        var pendingConfig = Path.Combine(commonApplicationDataPath, $"agent-config.next.{token}.dpapi");
        var pendingResult = Path.Combine(commonApplicationDataPath, $"customer-code.{token}.json");
        var backupConfig = Path.Combine(commonApplicationDataPath, $"agent-config.backup.{token}.dpapi");
        var activePairState = Path.Combine(commonApplicationDataPath, ActivePairStateFileName);
        // Sampled before any change, so rollback knows whether to restore a backup or delete the
        // promoted file.
        var hadActive = File.Exists(activeConfig);
        var serviceWasActive = false;
        var serviceWasStopped = false;
        var configPromoted = false;
        Guid? previousPairId = null;
        Guid? issuedPairId = null;
        var activePairStateWritten = false;
        var staleRecovered = false;
        var retainBackup = false;
        FileStream? outputHandle = null;
        try
        {
            // Opened first so that every later failure can still report an error JSON to the
            // caller. If this call throws, outputHandle stays null and the command returns
            // CommandFileInvalidExitCode. The result is capped at 4 KiB.
            outputHandle = CommandFileSecurity.Open(
                resultPath,
                "CyneLioCustomerCode-",
                ".json",
                FileAccess.ReadWrite,
                minimumBytes: 0,
                maximumBytes: 4 * 1024);
            // Passes the token path through CommandFileSecurity.Open with a size range of 32 to
            // 512 bytes, then closes it; the helper reads the path itself.
            ValidateAccessTokenPath(accessTokenPath);
            if (!File.Exists(serviceExecutable) || !File.Exists(controllerConfig))
            {
                throw new InvalidOperationException("CyneLio Client controller is not completely installed.");
            }

            // A malformed state file throws InvalidDataException here, which lands in the catch
            // before anything has been changed.
            previousPairId = TryReadActivePairId(activePairState);
            if (previousPairId is not null)
            {
                // A recorded pair without an agent configuration is treated as inconsistent rather
                // than silently replaced.
                if (!hadActive)
                {
                    throw new InvalidDataException("The active customer connection has no protected endpoint configuration.");
                }
                // Reissue asks the helper for a fresh code for the same pair ID. Stderr is
                // redirected so that a failure reason can be classified.
                var reissueStartInfo = new ProcessStartInfo(serviceExecutable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true,
                    ArgumentList = { "reissue-customer-code", controllerConfig }
                };
                reissueStartInfo.ArgumentList.Add(previousPairId.Value.ToString("D"));
                reissueStartInfo.ArgumentList.Add(pendingResult);
                reissueStartInfo.ArgumentList.Add(accessTokenPath);
                using var helper = Process.Start(reissueStartInfo)
                    ?? throw new InvalidOperationException("The customer-code helper did not start.");
                // Reading stderr starts before the wait, so the child cannot stall on a full pipe
                // while this thread waits for it to exit.
                var helperErrorTask = ReadBoundedHelperErrorAsync(helper.StandardError);
                // After 45 seconds the helper and its process tree are killed and the command
                // fails with a timeout.
                if (!WaitForExitOrKill(helper, TimeSpan.FromSeconds(45)))
                    throw new System.TimeoutException("The customer-code server request timed out.");
                if (helper.ExitCode != 0)
                {
                    var helperError = helperErrorTask.GetAwaiter().GetResult();
                    // Unless the caller asked for recovery and the helper's error text qualifies,
                    // CustomerCodeFailure turns the failure into a caller-facing message. At this
                    // point nothing has been changed yet.
                    if (!StalePairRecovery.ShouldRecover(recoverStalePair, helperError))
                    {
                        throw new InvalidOperationException(CustomerCodeFailure.FromHelper(helperError));
                    }

                    // Recovery backs up the existing settings and falls through to creating a new
                    // pair. staleRecovered also stops the old pair ID from being revoked later.
                    var recoveryBackup = StalePairRecovery.Backup(commonApplicationDataPath);
                    staleRecovered = true;
                    WriteControlDiagnostic(
                        $"Stale customer-pair settings backed up at {recoveryBackup}.",
                        EventLogEntryType.Information);
                }
                if (!staleRecovered)
                {
                    // The reissued pairId must equal the recorded one before the result reaches
                    // the caller, so a code for another connection is rejected.
                    if (ReadIssuedPairId(pendingResult) != previousPairId.Value)
                        throw new InvalidDataException("The server returned a code for the wrong customer connection.");
                    CopyCustomerCodeResultForCaller(pendingResult, outputHandle);
                    // Reissue ends here with the service, configuration and pair state untouched.
                    return 0;
                }
            }

            // Creation writes the new protected configuration to pendingConfig and the code result
            // to pendingResult. Neither reaches the caller until the checks below pass.
            using var issue = Process.Start(new ProcessStartInfo(serviceExecutable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
                ArgumentList =
                {
                    "create-customer-code",
                    controllerConfig,
                    pendingConfig,
                    pendingResult,
                    accessTokenPath
                }
            }) ?? throw new InvalidOperationException("The customer-code helper did not start.");
            var issueErrorTask = ReadBoundedHelperErrorAsync(issue.StandardError);
            if (!WaitForExitOrKill(issue, TimeSpan.FromSeconds(45)))
                throw new System.TimeoutException("The customer-code server request timed out.");
            if (issue.ExitCode != 0)
                throw new InvalidOperationException(CustomerCodeFailure.FromHelper(issueErrorTask.GetAwaiter().GetResult()));
            // Read before any service change, so a result without a valid pair ID fails while
            // rollback has nothing to undo.
            issuedPairId = ReadIssuedPairId(pendingResult);
            // The recovered result gets a wasRecovered flag set to true and is rewritten as
            // compact JSON over the same private file.
            if (staleRecovered)
            {
                var recoveredJson = JsonNode.Parse(File.ReadAllText(pendingResult))!.AsObject();
                recoveredJson["wasRecovered"] = true;
                File.WriteAllText(pendingResult, recoveredJson.ToJsonString());
            }

            // Recorded so that rollback restarts only a service that was running or starting
            // before.
            serviceWasActive = IsRunningOrPending();
            StopAndWait();
            serviceWasStopped = true;
            // overwrite: false makes a name clash throw instead of replacing another file; the
            // GUID token makes a clash unlikely.
            if (hadActive)
            {
                File.Copy(activeConfig, backupConfig, overwrite: false);
            }

            // From here on configPromoted tells rollback that activeConfig must be restored from
            // the backup or, when there was none, deleted.
            File.Move(pendingConfig, activeConfig, overwrite: true);
            configPromoted = true;
            // Customer pairs run with automatic startup, unlike host enrollment, which uses demand
            // start.
            ConfigureStartup("auto");
            StartAndWait();
            serviceWasStopped = false;
            // The pair state is written only after the service has started on the new
            // configuration. activePairStateWritten lets rollback put the previous ID back.
            WriteActivePairId(activePairState, issuedPairId.Value);
            activePairStateWritten = true;
            CopyCustomerCodeResultForCaller(pendingResult, outputHandle);
            // The backup is removed only after the service runs and the caller has the code.
            File.Delete(backupConfig);
            // Example: previous pair A, new pair B, no recovery: A is revoked best-effort and the
            // outcome is ignored. If recovery ran, A is not revoked.
            if (!staleRecovered && previousPairId is not null &&
                previousPairId.Value != issuedPairId.Value)
            {
                TryRevokePair(serviceExecutable, controllerConfig, previousPairId.Value, accessTokenPath);
            }
            return 0;
        }
        catch (Exception ex)
        {
            // If nothing was promoted, the runtime already counts as restored. Otherwise it counts
            // as restored only if every rollback step below succeeds.
            var runtimeRestored = !configPromoted;
            try
            {
                if (configPromoted)
                {
                    if (!serviceWasStopped)
                    {
                        StopAndWait();
                        serviceWasStopped = true;
                    }

                    // Puts the previous configuration back, or deletes the promoted one when there
                    // was none before.
                    if (hadActive && File.Exists(backupConfig))
                        File.Move(backupConfig, activeConfig, overwrite: true);
                    else
                        File.Delete(activeConfig);
                }
                // The service is restarted only when a previous configuration exists again and the
                // service had been active. Otherwise it is left stopped with demand start, so it
                // does not come up at boot.
                if (serviceWasStopped && hadActive && serviceWasActive)
                {
                    ConfigureStartup("auto");
                    StartAndWait();
                    serviceWasStopped = false;
                }
                else if (serviceWasStopped)
                {
                    ConfigureStartup("demand");
                }
                // Reached only if no rollback step threw.
                runtimeRestored = true;
            }
            catch (Exception rollbackException)
            {
                // When rollback fails the backup is kept: the finally block skips deleting it and
                // the log names the file.
                retainBackup = hadActive && File.Exists(backupConfig);
                WriteControlDiagnostic(
                    $"Customer-code configuration rollback failed: {rollbackException.GetBaseException().Message}. " +
                    (retainBackup
                        ? $"The recovery configuration was retained at {backupConfig}."
                        : "No recovery configuration remains."),
                    EventLogEntryType.Error);
            }
            // The pair state is reverted only when the runtime is back on the old configuration;
            // after a failed rollback it is left as written.
            if (runtimeRestored && activePairStateWritten)
            {
                if (previousPairId is not null)
                    WriteActivePairId(activePairState, previousPairId.Value);
                else
                    File.Delete(activePairState);
            }
            // The newly issued pair is revoked only when the runtime was restored; after a failed
            // rollback it is not revoked.
            if (runtimeRestored && issuedPairId is not null)
                TryRevokePair(serviceExecutable, controllerConfig, issuedPairId.Value, accessTokenPath);
            WriteControlDiagnostic($"Customer-code creation failed: {ex.GetBaseException().Message}", EventLogEntryType.Error);
            if (outputHandle is not null)
            {
                try
                {
                    // Messages carrying a "[CODE-" marker, and one fixed local message, are passed
                    // through unchanged. Any other failure is replaced by a generic local message
                    // ending in [CODE-LOCAL].
                    var callerError = ex.Message.Contains("[CODE-", StringComparison.Ordinal) ||
                                      ex.Message == "임시파일 경로를 확인하지 못했습니다. 프로그램을 종료한 뒤 같은 Windows 계정에서 관리자 권한으로 다시 실행해 주세요."
                        ? ex.Message
                        : "코드 발급 중 PC 설정 또는 서비스 처리에 실패했습니다. 진단 파일을 확인해 주세요. [CODE-LOCAL]";
                    // The caller's file is truncated before the error JSON is written, so no
                    // partial code result remains in it.
                    outputHandle.Position = 0;
                    outputHandle.SetLength(0);
                    JsonSerializer.Serialize(outputHandle, new ErrorResult(callerError));
                    outputHandle.Flush(true);
                }
                catch
                {
                    // If the already isolated caller output cannot be rewritten, do not guess its path.
                    // 이미 분리된 호출자 출력이 다시 기록되지 않으면 경로를 추측하지 않습니다.
                }
            }
            // CommandFileInvalidExitCode (5) means the caller's output file itself was unusable; 1
            // means the error was written to it.
            return outputHandle is null ? CommandFileInvalidExitCode : 1;
        }
        finally
        {
            outputHandle?.Dispose();
            // Temporary files are removed on every path. On success pendingConfig has already been
            // moved, and File.Delete on a missing file does nothing.
            TryDeleteFile(pendingConfig, "customer-code temporary configuration");
            TryDeleteFile(pendingResult, "customer-code internal result");
            if (!retainBackup)
                TryDeleteFile(backupConfig, "customer-code rollback configuration");
            // Released last, after cleanup, so another rotation cannot start while leftovers are
            // being deleted.
            rotationMutex.ReleaseMutex();
        }
    }

    public static int ExecuteRevokeCustomerPair(string accessTokenPath)
        => ExecuteSerializedServiceControl("customer-pair revocation", () => ExecuteRevokeCustomerPairCore(accessTokenPath));

    /// <summary>
    /// Revokes the pair recorded in the active-pair state. It stops the service, sets demand start
    /// so the service stays down at boot, asks the helper to revoke the pair, then deletes the
    /// state file; the agent configuration is not removed. On failure the service is restarted with
    /// automatic startup only if it had been running or starting.
    /// </summary>
    private static int ExecuteRevokeCustomerPairCore(string accessTokenPath)
    {
        using var rotationMutex = new Mutex(false, "Global\\CyneLio.ControllerRotation.v1");
        if (!TryAcquire(rotationMutex)) return 1;
        var commonApplicationDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyneLio");
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyneLio");
        var serviceExecutable = Path.Combine(installRoot, "CyneLio.Service.exe");
        var controllerConfig = Path.Combine(commonApplicationDataPath, "controller-config.dpapi");
        var activePairState = Path.Combine(commonApplicationDataPath, ActivePairStateFileName);
        var serviceWasActive = false;
        var serviceWasStopped = false;
        try
        {
            ValidateAccessTokenPath(accessTokenPath);
            if (!File.Exists(serviceExecutable) || !File.Exists(controllerConfig))
            {
                throw new InvalidOperationException("CyneLio Client controller is not completely installed.");
            }
            // A missing state file means there is nothing to revoke; a malformed one throws from
            // TryReadActivePairId.
            var pairId = TryReadActivePairId(activePairState)
                ?? throw new InvalidOperationException("There is no managed customer connection to revoke.");
            using (var service = new ServiceController(ServiceName))
            {
                service.Refresh();
                // Same check as IsRunningOrPending, taken before StopAndWait changes the state.
                serviceWasActive = service.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
            }
            StopAndWait();
            serviceWasStopped = true;
            // 어느 빌드에서 만든 customer 코드든 서비스를 내리는 다음 부팅에서 connector가 떠버리지 않도록
            // 서비스를 demand-start로 내려둡니다.
            ConfigureStartup("demand");
            // TryRevokePair turns any helper failure, timeout or start error into false, which
            // becomes a single exception here.
            if (!TryRevokePair(serviceExecutable, controllerConfig, pairId, accessTokenPath))
                throw new InvalidOperationException("The server could not revoke the customer connection.");
            // Deleted only after the server confirmed the revocation, so a failed attempt can be
            // retried with the same pair ID.
            File.Delete(activePairState);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // The service is left stopped when the failure came before StopAndWait finished or
                // when the service had not been active.
                if (serviceWasStopped && serviceWasActive)
                {
                    ConfigureStartup("auto");
                    StartAndWait();
                }
            }
            catch
            {
                // The original failure is the actionable diagnostic; service rollback is best-effort.
            }
            WriteControlDiagnostic($"Customer-pair revocation failed: {ex.GetBaseException().Message}", EventLogEntryType.Error);
            return 1;
        }
        finally
        {
            rotationMutex.ReleaseMutex();
        }
    }

    public static int ExecuteEnrollHostCodeFile(string codePath) =>
        ExecuteSerializedServiceControl("Host enrollment", () => ExecuteEnrollHostCodeFileCore(codePath));

    /// <summary>
    /// Enrolls a host from a short code file. The helper reads the bootstrap file and the code and
    /// writes a protected pending configuration, and the code file is then deleted. The pending
    /// configuration replaces the active one while the service is stopped, and the service is
    /// restarted with demand startup. Success sets the HostEnrolled registry marker to 1; failure
    /// restores the previous configuration and marker.
    /// </summary>
    private static int ExecuteEnrollHostCodeFileCore(string codePath)
    {
        using var rotationMutex = new Mutex(false, "Global\\CyneLio.ControllerRotation.v1");
        if (!TryAcquire(rotationMutex)) return 1;
        var commonApplicationDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyneLio");
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CyneLio");
        var serviceExecutable = Path.Combine(installRoot, "CyneLio.Service.exe");
        var bootstrap = Path.Combine(installRoot, "enrollment-bootstrap.json");
        var activeConfig = Path.Combine(commonApplicationDataPath, "agent-config.dpapi");
        var token = Guid.NewGuid().ToString("N");
        var pendingConfig = Path.Combine(commonApplicationDataPath, $"agent-config.next.{token}.dpapi");
        var backupConfig = Path.Combine(commonApplicationDataPath, $"agent-config.backup.{token}.dpapi");
        var hadActive = File.Exists(activeConfig);
        var serviceWasActive = false;
        var serviceWasStopped = false;
        var configPromoted = false;
        // Captured up front, so a failure after the marker write can restore exactly the prior
        // value.
        var previousHostMarker = HasHostEnrollmentMarker();
        var hostMarkerWritten = false;
        var retainBackup = false;
        try
        {
            ValidateHostCodePath(codePath);
            // Example: a 0-byte or 600-byte file is rejected here, so only files of 1 to 512 bytes
            // reach the helper.
            if (!File.Exists(codePath) || new FileInfo(codePath).Length is <= 0 or > 512)
                throw new InvalidDataException("The customer connection-code file is invalid.");
            if (!File.Exists(serviceExecutable) || !File.Exists(bootstrap))
                throw new InvalidOperationException("CyneLio Host is not completely installed.");

            // RunServiceHelper throws HostUpdateRequiredException when the helper exits with 42,
            // and the catch maps that to HostUpdateRequiredExitCode.
            RunServiceHelper(
                serviceExecutable,
                TimeSpan.FromSeconds(45),
                "enroll-and-protect-host-code-file",
                bootstrap,
                codePath,
                pendingConfig);
            // The code is deleted as soon as the helper has consumed it; the finally block tries
            // again in case this step was not reached.
            File.Delete(codePath);

            serviceWasActive = IsRunningOrPending();
            StopAndWait();
            serviceWasStopped = true;
            if (hadActive) File.Copy(activeConfig, backupConfig, overwrite: false);
            File.Move(pendingConfig, activeConfig, overwrite: true);
            configPromoted = true;
            // Hosts use demand start, so the service does not start at boot without a command.
            ConfigureStartup("demand");
            StartAndWait();
            serviceWasStopped = false;
            // Set before the write, so that even a failed registry write is reverted to
            // previousHostMarker.
            hostMarkerWritten = true;
            SetHostEnrollmentMarker(true);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                if (configPromoted)
                {
                    if (!serviceWasStopped)
                    {
                        StopAndWait();
                        serviceWasStopped = true;
                    }
                    if (hadActive && File.Exists(backupConfig))
                        File.Move(backupConfig, activeConfig, overwrite: true);
                    else
                        File.Delete(activeConfig);
                }
                // Unlike the customer-code rollback, the restarted host service keeps demand
                // startup.
                if (serviceWasStopped && hadActive && serviceWasActive)
                {
                    ConfigureStartup("demand");
                    StartAndWait();
                    serviceWasStopped = false;
                }
                else if (serviceWasStopped)
                {
                    ConfigureStartup("demand");
                }
            }
            catch (Exception rollbackException)
            {
                retainBackup = hadActive && File.Exists(backupConfig);
                WriteControlDiagnostic(
                    $"Host enrollment configuration rollback failed: {rollbackException.GetBaseException().Message}. " +
                    (retainBackup ? $"The recovery configuration was retained at {backupConfig}." : "No recovery configuration remains."),
                    EventLogEntryType.Error);
            }
            // Restoring false removes the value; restoring true writes 1 again.
            if (hostMarkerWritten)
            {
                try { SetHostEnrollmentMarker(previousHostMarker); }
                catch
                {
                    // The original enrollment failure is the actionable diagnostic.
                }
            }
            WriteControlDiagnostic(
                $"Host enrollment failed: {ex.GetBaseException().Message}",
                EventLogEntryType.Error);
            // 42 tells the caller the host must be updated; every other failure returns 1.
            return ex is HostUpdateRequiredException ? HostUpdateRequiredExitCode : 1;
        }
        finally
        {
            // On success the code file is already gone and this delete does nothing.
            TryDeleteFile(codePath, "Host enrollment code");
            TryDeleteFile(pendingConfig, "Host enrollment temporary configuration");
            if (!retainBackup) TryDeleteFile(backupConfig, "Host enrollment rollback configuration");
            rotationMutex.ReleaseMutex();
        }
    }

    public static int Execute(bool enable) =>
        ExecuteSerializedServiceControl(
            enable ? "VPN enable" : "VPN disable",
            () => ExecuteCore(enable));

    /// <summary>
    /// Enable requires the protected agent configuration, sets the startup mode (demand on hosts,
    /// auto otherwise) and starts the service. Disable sets demand start first and then stops the
    /// service. Only the auto startup set during enable is rolled back when starting fails.
    /// </summary>
    private static int ExecuteCore(bool enable)
    {
        var serviceStartupConfigured = false;
        try
        {
            WriteControlDiagnostic(
                enable ? "VPN enable requested by the CyneLio UI." : "VPN disable requested by the CyneLio UI.",
                EventLogEntryType.Information);
            if (enable)
            {
                var protectedConfig = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "CyneLio",
                    "agent-config.dpapi");
                // Without the configuration the service is not started and the call returns 3.
                if (!File.Exists(protectedConfig))
                {
                    // On a host, a missing configuration also clears the enrollment marker, so the
                    // registry no longer reports an enrolled host.
                    if (IsHostEdition()) SetHostEnrollmentMarker(false);
                    WriteControlDiagnostic(
                        "VPN enable rejected because the protected endpoint configuration is missing.",
                        EventLogEntryType.Warning);
                    return EndpointConfigurationMissingExitCode;
                }
                var hostStartup = IsHostEdition();
                ConfigureStartup(hostStartup ? "demand" : "auto");
                // Hosts are already at demand start, so there is nothing to roll back for them.
                serviceStartupConfigured = !hostStartup;
                StartAndWait();
                // Cleared once the service runs, so a later failure does not reset the startup
                // mode.
                serviceStartupConfigured = false;
                WriteControlDiagnostic("VPN enable command completed; the service is running.", EventLogEntryType.Information);
            }
            else
            {
                // Demand start is set before stopping, so the service stays down after a reboot
                // even if the stop fails.
                ConfigureStartup("demand");
                StopAndWait();
                WriteControlDiagnostic("VPN disable command completed; the service is stopped.", EventLogEntryType.Information);
            }
            return 0;
        }
        catch (Exception ex)
        {
            // Returns the service to demand start, so a failed enable does not leave it starting
            // at boot.
            if (serviceStartupConfigured)
            {
                try
                {
                    ConfigureStartup("demand");
                }
                catch (Exception rollbackException)
                {
                    WriteControlDiagnostic(
                        $"VPN enable startup-mode rollback failed: {rollbackException.GetBaseException().Message}",
                        EventLogEntryType.Error);
                }
            }
            WriteControlDiagnostic(
                $"VPN {(enable ? "enable" : "disable")} command failed: {ex.GetBaseException().Message}",
                EventLogEntryType.Error);
            return 1;
        }
    }

    /// <summary>
    /// Any failure to log, such as a missing event source or denied access, is swallowed.
    /// </summary>
    private static void WriteControlDiagnostic(
        string message,
        EventLogEntryType entryType = EventLogEntryType.Information)
    {
        try
        {
            EventLog.WriteEntry(ServiceName, message, entryType);
        }
        catch
        {
            // Diagnostics must not alter the already-determined service state or exit code.
            // 진단 기록이 이미 결정된 서비스 상태나 종료 코드를 바꾸지 않도록 합니다.
        }
    }

    /// <summary>
    /// Takes three named mutexes in a fixed order: online update and setup with a short wait (2
    /// seconds by default), then service control with a long wait (2 minutes by default). If any
    /// one cannot be taken, it returns 4 without running the action. The acquired mutexes are
    /// released in reverse order. Exceptions thrown by the action propagate to the caller after the
    /// release.
    /// </summary>
    internal static int ExecuteSerializedServiceControl(
        string operation,
        Func<int> action,
        TimeSpan? machineMutationTimeout = null,
        TimeSpan? serviceControlTimeout = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(operation);
        ArgumentNullException.ThrowIfNull(action);
        var machineMutationWaitTimeout =
            machineMutationTimeout ?? TimeSpan.FromSeconds(2);
        var serviceControlWaitTimeout =
            serviceControlTimeout ?? TimeSpan.FromMinutes(2);

        // Every caller of this method takes the locks in the same order, which avoids lock-order
        // deadlocks between these commands.
        using var onlineUpdateMutex = new Mutex(false, OnlineUpdateMutexName);
        using var setupMutex = new Mutex(false, SetupMutexName);
        using var serviceControlMutex = new Mutex(false, ServiceControlMutexName);
        var onlineUpdateMutexAcquired = false;
        var setupMutexAcquired = false;
        var serviceControlMutexAcquired = false;
        try
        {
            // A running update or setup is treated as busy rather than waited out, so the command
            // fails fast.
            if (!TryAcquireMutationMutex(
                    onlineUpdateMutex,
                    machineMutationWaitTimeout,
                    "online-update",
                    operation,
                    out onlineUpdateMutexAcquired))
            {
                WriteControlDiagnostic(
                    $"CyneLio online update is in progress; {operation} was not started.",
                    EventLogEntryType.Warning);
                return MachineMutationBusyExitCode;
            }
            if (!TryAcquireMutationMutex(
                    setupMutex,
                    machineMutationWaitTimeout,
                    "setup",
                    operation,
                    out setupMutexAcquired))
            {
                WriteControlDiagnostic(
                    $"CyneLio installation or repair is in progress; {operation} was not started.",
                    EventLogEntryType.Warning);
                return MachineMutationBusyExitCode;
            }
            // Another service-control command is waited for, up to serviceControlWaitTimeout,
            // instead of failing at once.
            if (!TryAcquireMutationMutex(
                    serviceControlMutex,
                    serviceControlWaitTimeout,
                    "service-control",
                    operation,
                    out serviceControlMutexAcquired))
            {
                WriteControlDiagnostic(
                    $"Timed out waiting for another CyneLio operation before {operation}.",
                    EventLogEntryType.Error);
                return MachineMutationBusyExitCode;
            }
            return action();
        }
        finally
        {
            // Only mutexes actually owned are released, because ReleaseMutex on an unowned mutex
            // throws.
            if (serviceControlMutexAcquired) serviceControlMutex.ReleaseMutex();
            if (setupMutexAcquired) setupMutex.ReleaseMutex();
            if (onlineUpdateMutexAcquired) onlineUpdateMutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// held mirrors the return value, so the caller's finally block knows whether to release.
    /// </summary>
    private static bool TryAcquireMutationMutex(
        Mutex mutex,
        TimeSpan timeout,
        string mutexKind,
        string operation,
        out bool held)
    {
        held = false;
        try
        {
            held = mutex.WaitOne(timeout);
            return held;
        }
        catch (AbandonedMutexException)
        {
            // AbandonedMutexException means this thread now owns a mutex whose previous owner
            // ended without releasing it. It therefore counts as acquired and must still be
            // released.
            held = true;
            WriteControlDiagnostic(
                $"Recovered an abandoned {mutexKind} lock before {operation}.",
                EventLogEntryType.Warning);
            return true;
        }
    }

    /// <summary>
    /// A host installation is recognized by the enrollment-bootstrap.json file in the install
    /// folder.
    /// </summary>
    private static bool IsHostEdition()
    {
        var installRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "CyneLio");
        return File.Exists(Path.Combine(installRoot, "enrollment-bootstrap.json"));
    }

    /// <summary>
    /// Any value other than the integer 1, a missing key or a registry access error counts as not
    /// enrolled.
    /// </summary>
    internal static bool HasHostEnrollmentMarker()
    {
        try
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var product = hklm.OpenSubKey(ProductRegistryPath, writable: false);
            return product?.GetValue(HostEnrolledRegistryValue) is int value && value == 1;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    /// <summary>
    /// true creates the key if needed and writes DWORD 1; false deletes the value and does not fail
    /// when it is missing. Flush writes the change to disk before returning. Errors propagate to
    /// the caller.
    /// </summary>
    private static void SetHostEnrollmentMarker(bool enrolled)
    {
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        if (enrolled)
        {
            using var product = hklm.CreateSubKey(ProductRegistryPath, writable: true)
                ?? throw new InvalidOperationException("Windows did not create the CyneLio product marker.");
            product.SetValue(HostEnrolledRegistryValue, 1, RegistryValueKind.DWord);
            product.Flush();
            return;
        }

        // When the key does not exist there is nothing to clear.
        using var cleanupProduct = hklm.OpenSubKey(ProductRegistryPath, writable: true);
        cleanupProduct?.DeleteValue(HostEnrolledRegistryValue, throwOnMissingValue: false);
        if (cleanupProduct is null) return;
        cleanupProduct.Flush();
    }

    public static int ExecuteFailoverMode(string mode) =>
        ExecuteSerializedServiceControl("failover-mode change", () => ExecuteFailoverModeCore(mode));

    /// <summary>
    /// Rechecks the value even though the parser already did, returning 2 for anything else without
    /// touching the service.
    /// </summary>
    private static int ExecuteFailoverModeCore(string mode)
    {
        if (mode != AutoFallbackMode && mode != LeakProtectionMode)
        {
            return 2;
        }

        return ExecuteRuntimeModeChange(
            "failover",
            "set-failover-mode",
            mode,
            "The failover-mode settings helper timed out.",
            "Windows did not save the IP leak protection mode.");
    }

    public static int ExecuteTrafficMode(string mode) =>
        ExecuteSerializedServiceControl("traffic-mode change", () => ExecuteTrafficModeCore(mode));

    private static int ExecuteTrafficModeCore(string mode)
    {
        if (mode != WholeDeviceMode && mode != Aion2OnlyMode)
        {
            return 2;
        }

        return ExecuteRuntimeModeChange(
            "traffic",
            "set-traffic-mode",
            mode,
            "The traffic-mode settings helper timed out.",
            "Windows did not save the AION2 traffic mode.");
    }

    /// <summary>
    /// Shared by both mode changes. It waits for the service to settle, snapshots
    /// runtime-settings.json, runs the helper command with the data folder and the mode, and
    /// restarts the service if it had been up. On failure it restores the snapshot, or deletes a
    /// settings file that did not exist before, and restarts the service again.
    /// </summary>
    private static int ExecuteRuntimeModeChange(
        string modeKind,
        string helperCommand,
        string mode,
        string timeoutMessage,
        string failureMessage)
    {
        var commonApplicationDataPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyneLio");
        var runtimeConfig = Path.Combine(
            commonApplicationDataPath,
            "runtime-settings.json");
        // The GUID gives each run its own snapshot name in the data folder.
        var rollbackConfig = Path.Combine(
            commonApplicationDataPath,
            $".runtime-settings.rollback.{Guid.NewGuid():N}.json");
        // On failure, decides whether the settings file is restored from the snapshot or deleted.
        var hadRuntimeConfig = File.Exists(runtimeConfig);
        var rollbackStaged = false;
        var serviceStopped = false;
        var helperCompleted = false;
        var rollbackGeneratedConfigRemains = false;

        try
        {
            WriteControlDiagnostic(
                $"{modeKind} mode change requested: {mode}.",
                EventLogEntryType.Information);

            // The command already holds the coordinated service-control mutex.
            // Wait for STOP/START PENDING to settle before reading or restarting the service.
            // 명령은 이미 공용 service-control mutex를 보유합니다. STOP/START PENDING이 끝난 뒤 서비스를 조회/재시작합니다.
            using (var service = new ServiceController(ServiceName))
            {
                // serviceStopped is true when the settled status is Running or Paused, meaning a
                // restart is needed to apply the new mode; a Stopped service is left stopped.
                serviceStopped =
                    WaitForStableServiceStatus(service, TimeSpan.FromSeconds(70)) !=
                    ServiceControllerStatus.Stopped;
            }

            // The snapshot is taken before the helper runs; overwrite: false fails if that name
            // already exists.
            if (hadRuntimeConfig)
            {
                File.Copy(runtimeConfig, rollbackConfig, overwrite: false);
                rollbackStaged = true;
            }

            // The helper gets the data folder and the mode; its exit code alone decides success.
            using var helper = Process.Start(new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "CyneLio",
                "CyneLio.Service.exe"))
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList =
                {
                    helperCommand,
                    commonApplicationDataPath,
                    mode
                }
            }) ?? throw new InvalidOperationException("CyneLio settings helper did not start.");
            helperCompleted = true;
            if (!WaitForExitOrKill(helper, TimeSpan.FromSeconds(30)))
                throw new System.TimeoutException(timeoutMessage);
            if (helper.ExitCode != 0)
                throw new InvalidOperationException(failureMessage);

            // The restart applies the new settings to a service that was up before the change.
            if (serviceStopped)
            {
                StopAndWait();
                StartAndWait();
            }
            WriteControlDiagnostic(
                $"{modeKind} mode change completed: {mode}; service restarted: {serviceStopped}.",
                EventLogEntryType.Information);
            return 0;
        }
        catch (Exception ex)
        {
            try
            {
                // Puts the pre-change bytes back. Clearing rollbackStaged stops a later failure
                // from claiming the snapshot still exists.
                if (rollbackStaged)
                {
                    File.Move(rollbackConfig, runtimeConfig, overwrite: true);
                    rollbackStaged = false;
                }
                else if (!hadRuntimeConfig)
                {
                    // No settings file existed before, so whatever the helper created is removed.
                    File.Delete(runtimeConfig);
                }
            }
            catch (Exception rollbackException)
            {
                // The snapshot is kept only if it was never moved back and still exists; the
                // finally block then leaves it in place for manual recovery.
                rollbackGeneratedConfigRemains = rollbackStaged && File.Exists(rollbackConfig);
                WriteControlDiagnostic(
                    $"{modeKind} mode settings rollback failed: {rollbackException.GetBaseException().Message}. " +
                    (rollbackGeneratedConfigRemains
                        ? $"The recovery snapshot was retained at {rollbackConfig}."
                        : "No recovery snapshot remains."),
                    EventLogEntryType.Error);
            }

            // The restart puts the service back on the restored settings. It is skipped when the
            // service had been stopped or the helper was never started.
            if (serviceStopped && helperCompleted)
            {
                try
                {
                    StopAndWait();
                    StartAndWait();
                }
                catch (Exception rollbackException)
                {
                    WriteControlDiagnostic(
                        $"{modeKind} mode service recovery failed: {rollbackException.GetBaseException().Message}",
                        EventLogEntryType.Error);
                }
            }

            WriteControlDiagnostic(
                $"{modeKind} mode change failed: {ex.GetBaseException().Message}",
                EventLogEntryType.Error);
            return 1;
        }
        finally
        {
            // On success, or after a clean rollback, the snapshot is deleted; when none was taken
            // the delete does nothing.
            if (!rollbackGeneratedConfigRemains)
                TryDeleteFile(rollbackConfig, $"{modeKind} mode rollback file");
        }
    }


    /// <summary>
    /// Tries up to three times, 750 ms apart, to bring the service to Running. Each attempt waits
    /// up to 70 seconds for a settled state, then resumes a paused service or starts a stopped one
    /// and checks 500 ms later that it is still running. Only InvalidOperationException and the
    /// service TimeoutException are retried; after three failures the last one becomes the inner
    /// exception.
    /// </summary>
    private static void StartAndWait()
    {
        using var service = new ServiceController(ServiceName);
        Exception? lastStartException = null;
        // Command/UI service-control operations are serialized by
        // ServiceControlMutexName.  Never change the historical mutex name; only
        // absorb a bounded Windows transition while holding that same mutex.
        // 명령/UI service-control 작업은 ServiceControlMutexName으로 직렬화됩니다.
        // 기존 mutex 이름은 바꾸지 않고, 같은 mutex를 잡은 채 Windows 전환만 최대 세 번 시도합니다.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // A service still pending after 70 seconds throws a service TimeoutException,
                // which counts as a failed attempt.
                var status = WaitForStableServiceStatus(service, TimeSpan.FromSeconds(70));
                if (status == ServiceControllerStatus.Running)
                    return;
                // A paused service is resumed rather than restarted.
                if (status == ServiceControllerStatus.Paused)
                {
                    service.Continue();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                    return;
                }
                if (status != ServiceControllerStatus.Stopped)
                    throw new InvalidOperationException($"CyneLio service cannot start from Windows state {status}.");

                // Start throws InvalidOperationException when the Service Control Manager refuses,
                // and that is retried like a timeout.
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                // Close the stopped→running→stopped race conclusively under the same coordinator.
                // Only a persistently indeterminate status leads to the bounded attempt above.
                // 같은 coordinator 아래에서 stopped→running→stopped race를 확정적으로 닫습니다.
                // 잠긴 상태가 계속 불명확할 때만 위의 유한 재시도로 넘어갑니다.
                Thread.Sleep(TimeSpan.FromMilliseconds(500));
                service.Refresh();
                if (service.Status == ServiceControllerStatus.Running)
                    return;
                throw new InvalidOperationException(
                    $"CyneLio service left Running state during startup ({service.Status}).");
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException)
            {
                lastStartException = ex;
                // There is no pause after the third attempt, since the loop then ends and the
                // failure is thrown.
                if (attempt < 3) Thread.Sleep(TimeSpan.FromMilliseconds(750));
            }
        }

        // Worst case: three attempts, each spending up to 70 s settling and 30 s starting, plus
        // two 750 ms pauses, before this throws.
        throw new InvalidOperationException(
            "CyneLio service did not restart after Windows completed the previous stop.",
            lastStartException);
    }

    /// <summary>
    /// Takes a single snapshot without waiting out pending states: StartPending counts as active,
    /// StopPending does not.
    /// </summary>
    private static bool IsRunningOrPending()
    {
        using var service = new ServiceController(ServiceName);
        service.Refresh();
        return service.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending;
    }

    /// <summary>
    /// Returns at once when the settled state is Stopped. Otherwise it requires CanStop and waits
    /// up to 70 seconds for Stopped, letting the service TimeoutException propagate.
    /// </summary>
    private static void StopAndWait()
    {
        using var service = new ServiceController(ServiceName);
        var status = WaitForStableServiceStatus(service, TimeSpan.FromSeconds(70));
        if (status == ServiceControllerStatus.Stopped)
            return;
        if (!service.CanStop)
            throw new InvalidOperationException($"CyneLio service cannot be stopped safely from Windows state {status}.");
        service.Stop();
        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(70));
    }

    // ServiceControl can observe SCM in a transitional state after a user or other
    // service-control command. Stopping or starting early surfaces as a user-visible
    // failure, so wait for Running/Stopped/Paused inside the bounded command timeout.
    // ServiceControl은 사용자나 다른 service-control 명령 뒤 SCM의 전환 상태를 관찰할 수 있습니다.
    // 너무 일찍 stop/start하면 사용자 실패로 보이므로, 제한된 명령 시간 안에서
    // Running/Stopped/Paused까지 기다립니다.
    private static ServiceControllerStatus WaitForStableServiceStatus(
        ServiceController service,
        TimeSpan timeout)
    {
        // At 250 ms per poll, a 70-second timeout allows roughly 280 status reads before it
        // throws.
        var deadline = DateTime.UtcNow + timeout;
        while (true)
        {
            service.Refresh();
            var status = service.Status;
            // Paused counts as settled, so callers can decide whether to resume or stop the
            // service.
            if (status is ServiceControllerStatus.Running or ServiceControllerStatus.Stopped
                or ServiceControllerStatus.Paused)
            {
                return status;
            }
            if (DateTime.UtcNow >= deadline)
                throw new System.ServiceProcess.TimeoutException(
                    $"CyneLio service remained in transitional Windows state {status}.");
            Thread.Sleep(TimeSpan.FromMilliseconds(250));
        }
    }

    /// <summary>
    /// Runs sc.exe from the system folder as "config &lt;service&gt; start= &lt;mode&gt;". "start="
    /// and the value are separate arguments, as sc.exe's syntax needs. A failed start, a 30-second
    /// timeout or a non-zero exit code throws.
    /// </summary>
    private static void ConfigureStartup(string mode)
    {
        using var sc = Process.Start(new ProcessStartInfo(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            "sc.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                "config",
                ServiceName,
                "start=",
                mode
            }
        }) ?? throw new InvalidOperationException("Windows Service Control Manager did not start.");
        if (!WaitForExitOrKill(sc, TimeSpan.FromSeconds(30)))
            throw new System.TimeoutException("Windows service startup-mode update timed out.");
        if (sc.ExitCode != 0)
            throw new InvalidOperationException("Windows did not update the CyneLio startup mode.");
    }

    /// <summary>
    /// Parses the helper's result file and requires a pairId string holding a non-empty GUID; any
    /// other shape throws InvalidDataException. Other properties are ignored.
    /// </summary>
    private static Guid ReadIssuedPairId(string resultPath)
    {
        using var json = JsonDocument.Parse(File.ReadAllBytes(resultPath));
        if (!json.RootElement.TryGetProperty("pairId", out var pairIdElement) ||
            pairIdElement.ValueKind != JsonValueKind.String ||
            !Guid.TryParse(pairIdElement.GetString(), out var pairId) || pairId == Guid.Empty)
        {
            throw new InvalidDataException("The issued customer connection did not contain a valid pair ID.");
        }
        return pairId;
    }

    /// <summary>
    /// A missing file returns null, meaning there is no managed pair. An existing file must hold a
    /// valid non-empty pairId, or it throws rather than being treated as absent.
    /// </summary>
    private static Guid? TryReadActivePairId(string statePath)
    {
        if (!File.Exists(statePath)) return null;
        using var json = JsonDocument.Parse(File.ReadAllBytes(statePath));
        if (!json.RootElement.TryGetProperty("pairId", out var pairIdElement) ||
            pairIdElement.ValueKind != JsonValueKind.String ||
            !Guid.TryParse(pairIdElement.GetString(), out var pairId) || pairId == Guid.Empty)
        {
            throw new InvalidDataException("The active customer-pair state is invalid.");
        }
        return pairId;
    }

    private static void WriteActivePairId(string statePath, Guid pairId)
    {
        // The unique temp file sits next to the target, so the final step is a rename within the
        // same folder rather than an in-place write.
        var temp = statePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Written as {"pairId":"…"} in UTF-8 without a byte-order mark, the shape
            // TryReadActivePairId reads back.
            File.WriteAllText(temp, JsonSerializer.Serialize(new { pairId }), new UTF8Encoding(false));
            File.Move(temp, statePath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file no longer exists and the delete does nothing;
            // after a failure it removes the partial file.
            TryDeleteFile(temp, "active-pair state temporary file");
        }
    }

    /// <summary>
    /// Only IO, access and security errors are logged as warnings; any other exception still
    /// propagates.
    /// </summary>
    private static void TryDeleteFile(string path, string description)
    {
        try { File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            WriteControlDiagnostic(
                $"Cleanup of {description} failed: {ex.Message}",
                EventLogEntryType.Warning);
        }
    }

    /// <summary>
    /// Best effort: returns true only when the helper exits with 0 within 45 seconds; a start
    /// failure, a timeout or any exception gives false. Stderr is not redirected, so no reason is
    /// captured.
    /// </summary>
    private static bool TryRevokePair(
        string serviceExecutable,
        string controllerConfig,
        Guid pairId,
        string accessTokenPath)
    {
        try
        {
            using var revoke = Process.Start(new ProcessStartInfo(serviceExecutable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                ArgumentList = { "revoke-customer-pair", controllerConfig, pairId.ToString("D"), accessTokenPath }
            }) ?? throw new InvalidOperationException("The customer revocation helper did not start.");
            if (!WaitForExitOrKill(revoke, TimeSpan.FromSeconds(45))) return false;
            return revoke.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// The stream is disposed at once. The call passes the expected prefix, extension and a size
    /// range of 32 to 512 bytes to CommandFileSecurity.Open, and any exception it throws fails the
    /// command.
    /// </summary>
    private static void ValidateAccessTokenPath(string path)
    {
        using var _ = CommandFileSecurity.Open(path, "CyneLioAccessToken-", ".tmp", FileAccess.Read, 32, 512);
    }

    /// <summary>
    /// Drains the whole stream but keeps at most 4096 characters. Example: reads of 1024, 1024,
    /// 1024, 1024 and 500 characters keep the first 4096 and drop the last 500.
    /// </summary>
    private static async Task<string> ReadBoundedHelperErrorAsync(StreamReader reader)
    {
        var output = new StringBuilder();
        var buffer = new char[1024];
        int count;
        while ((count = await reader.ReadAsync(buffer).ConfigureAwait(false)) > 0)
        {
            // Reading continues past the cap, so the child never blocks writing to a full pipe.
            if (output.Length >= 4096) continue;
            output.Append(buffer, 0, Math.Min(count, 4096 - output.Length));
        }
        return output.ToString();
    }

    /// <summary>
    /// Runs the service executable with the given arguments and waits up to timeout. Exit code 42
    /// becomes HostUpdateRequiredException and any other non-zero code an
    /// InvalidOperationException. Output is not captured.
    /// </summary>
    private static void RunServiceHelper(string serviceExecutable, TimeSpan timeout, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo(serviceExecutable)
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException("The CyneLio configuration helper did not start.");
        if (!WaitForExitOrKill(process, timeout))
            throw new System.TimeoutException("The CyneLio configuration request timed out.");
        if (process.ExitCode != 0)
        {
            if (process.ExitCode == HostUpdateRequiredExitCode)
                throw new HostUpdateRequiredException();
            throw new InvalidOperationException("The CyneLio configuration helper failed.");
        }
    }

    /// <summary>
    /// Zero-wait acquire; an abandoned mutex is now owned by this thread and counts as acquired.
    /// </summary>
    private static bool TryAcquire(Mutex mutex)
    {
        try { return mutex.WaitOne(TimeSpan.Zero); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>
    /// Returns true when the process exited in time. Otherwise it kills the whole process tree,
    /// waits for it to end and returns false, ignoring errors during the kill. Example: a 45-second
    /// timeout waits 45000 ms.
    /// </summary>
    private static bool WaitForExitOrKill(Process process, TimeSpan timeout)
    {
        if (process.WaitForExit((int)timeout.TotalMilliseconds)) return true;
        try
        {
            process.Kill(entireProcessTree: true);
            process.WaitForExit();
        }
        catch
        {
            // A local process can disappear between the timeout and cleanup.
        }
        return false;
    }

    // The result file is private until the helper has exited and the server returned success.
    // Only then are its already-serialized bytes copied to the caller's output file.
    // 결과 파일은 helper가 종료되고 서버 성공이 확인되기 전까지 비공개 상태입니다.
    // 그 뒤 이미 직렬화된 바이트만 호출자 출력 파일로 복사합니다.
    private static void CopyCustomerCodeResultForCaller(string sourcePath, FileStream destination)
    {
        // FileShare.Read lets others read the private result, but not write to it, while it is
        // copied.
        using var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Truncating first means a shorter result leaves no trailing bytes of earlier content in
        // the caller's file.
        destination.Position = 0;
        destination.SetLength(0);
        source.CopyTo(destination);
        destination.Flush(flushToDisk: true);
    }

    /// <summary>
    /// As in ValidateAccessTokenPath, the stream is disposed at once; the prefix and extension
    /// passed here are the ones for host code files.
    /// </summary>
    private static void ValidateHostCodePath(string path)
    {
        // Only a short code file (6 to 128 bytes) is accepted.  The file is deleted after enrollment.
        // 6~128바이트의 짧은 코드 파일만 허용하며, enrollment 끝나면 삭제됩니다.
        using var _ = CommandFileSecurity.Open(path, "CyneLioHostCode-", ".txt", FileAccess.Read, 6, 128);
    }
}
