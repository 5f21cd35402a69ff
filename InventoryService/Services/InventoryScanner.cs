/*
 * Finds `.lin` estimate files in the folders set in the registry and uploads each new or changed
 * one, with its vehicle and claim data, to a remote API. It records the result in a local
 * database, one row per estimate file name and Vin. RunScanAsync lets only one scan run at a time.
 * ProcessScanTask authenticates, picks the files written after their latest successful row, and
 * passes each one to ProcessSingleFileAsync. That method reads the line items plus the `.VEH` and
 * `.AD1` files that sit beside the estimate, posts them, and saves either the matched parts or a
 * failure row through SaveFailureResultAsync. The login response is cached for five minutes and
 * shared by every call, outcomes are reported through events, and RunCleanupAsync deletes rows
 * older than a retention period.
 */
using System.Net.Http.Json;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using InventoryService.Data;
using InventoryService.Models;
using Serilog;

namespace InventoryService.Services;

/// <summary>
/// Each instance keeps its own scan flag, auth cache and in-flight set, so the one-scan-at-a-time
/// guard and the duplicate-file guard hold only within a single instance.
/// </summary>
public class InventoryScanner
{
    private readonly IConfiguration _config;
    /// <summary>
    /// Holds 0 when idle and 1 while a scan runs; it is an int because the Interlocked calls below
    /// work on ints.
    /// </summary>
    private int _isScanRunning;
    /// <summary>
    /// Reused together with _cachedAuthTime, declared further down, for five minutes after a
    /// successful login.
    /// </summary>
    private InventoryLoginResponse? _cachedAuth;

    public event Action<string>? OnStatusChanged;
    /// <summary>
    /// Arguments are a short title and the message text.
    /// </summary>
    public event Action<string, string>? OnError;
    /// <summary>
    /// Arguments are the count of files with at least one matched part and the total parts across
    /// them; raised at most once per scan.
    /// </summary>
    public event Action<int, int>? OnMatchesFound;
    /// <summary>
    /// Arguments are the estimate file name, its vehicle header, whether any part matched, and the
    /// matched part count; raised only after a successful upload has been saved.
    /// </summary>
    public event Action<string, VehicleHeader, bool, int>? OnEstimateProcessed;

    /// <summary>
    /// Loaded from the registry at construction, raised to the back-scan limit at the start of a
    /// scan, and set to the scan's start time and persisted when the scan finishes.
    /// </summary>
    private DateTime _lastScanTime = DateTime.MinValue;
    /// <summary>
    /// Keys are full file paths compared ignoring case, and the byte value is never read. An entry
    /// exists only while ProcessSingleFileAsync handles that path; the method is public, so this
    /// also guards calls made outside a scan.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, byte> _currentlyProcessing = new(StringComparer.OrdinalIgnoreCase);

    public InventoryScanner(IConfiguration config)
    {
        _config = config;
        // A missing or unreadable registry value yields DateTime.MinValue, which the first scan
        // then clamps to its back-scan window.
        _lastScanTime = LoadLastScanTimeFromRegistry();
    }

    public async Task RunScanAsync()
    {
        // CompareExchange sets the flag to 1 only when it was 0 and returns the previous value. If
        // two triggers overlap, the second sees 1 and returns without scanning.
        if (Interlocked.CompareExchange(ref _isScanRunning, 1, 0) != 0) 
        {
            AppLogger.Info("Previous scan task is still running. Skipping this trigger.");
            return;
        }

        try
        {
            // Exceptions are logged and sent through OnError but not rethrown, so the caller
            // always sees normal completion.
            await ProcessScanTask();
        }
        catch (Exception ex)
        {
            AppLogger.Error("Fatal error during scan task", ex);
            OnError?.Invoke("Scan Error", ex.Message);
        }
        finally
        {
            // Resetting the flag in finally means a failed scan does not block every later
            // trigger.
            Interlocked.Exchange(ref _isScanRunning, 0);
        }
    }

    private DateTime LoadLastScanTimeFromRegistry()
    {
        try
        {
            var value = RegistryService.ReadValue("LastScanTime");
            // DateTime.TryParse uses the current culture to read back the round-trip string
            // written by SaveLastScanTimeToRegistry. Empty, whitespace or unparseable values fall
            // through to DateTime.MinValue.
            if (!string.IsNullOrWhiteSpace(value) && DateTime.TryParse(value, out var dt))
            {
                return dt;
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error("Failed to read LastScanTime", ex);
        }
        return DateTime.MinValue;
    }

    private void SaveLastScanTimeToRegistry(DateTime scanTime)
    {
        try
        {
            // The round-trip "O" format keeps the full ticks and the DateTime kind, so the value
            // parses back to the same instant.
            RegistryService.SaveValue("LastScanTime", scanTime.ToString("O"));
        }
        catch (Exception ex)
        {
            // A save failure is only logged, so the scan result itself is unaffected.
            AppLogger.Error("Failed to save LastScanTime", ex);
        }
    }

    private async Task<InventoryLoginResponse?> AuthenticateAsync()
    {
        // Example: after a login at 10:00:00 UTC, a call at 10:04:59 reuses the cache and a call
        // at 10:05:00 logs in again. A null response is never cached, so a failed login is retried
        // on every call.
        if (_cachedAuth != null && (DateTime.UtcNow - _cachedAuthTime).TotalMinutes < 5)
            return _cachedAuth;

        try
        {
            var clientId = RegistryService.ReadValue("ClientId");
            var clientKey = RegistryService.ReadValue("ClientKey");

            // Missing credentials return null without raising OnError, so an unconfigured service
            // only writes a log line on each attempt.
            if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(clientKey))
            {
                AppLogger.Info("Service is waiting for configuration (ClientId/Key not set).");
                return null;
            }

            // 세션 정보와 동일하게 ClientId/ClientSecret으로 보내도록 수정 (서버 호환성)
            var loginRequest = new InventoryLoginRequest 
            { 
                ClientId = clientId, 
                ClientSecret = clientKey,
                Workstation = Environment.MachineName,
                MachineId = RegistryService.ReadMachineId()
            };

            // A missing base URL throws here; the catch below reports it as "Auth Exception" and
            // returns null.
            var baseUrl = _config["Api:PkPortalBaseUrl"] 
                ?? throw new InvalidOperationException("Api:PkPortalBaseUrl is not configured.");
            var authPath = _config["Api:PkPortalAuthPath"] 
                ?? "/api/service/inventory-service/auth";
            // Base URL and path are concatenated as they are, with no slash handling.
            string finalAuthUrl = $"{baseUrl}{authPath}";

            using var client = new HttpClient();
            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(loginRequest), System.Text.Encoding.UTF8, "application/json");
            var response = await client.PostAsync(finalAuthUrl, content);

            // On a non-success status the response body is logged and passed to OnError, and null
            // is returned.
            if (!response.IsSuccessStatusCode)
            {
                var errorMsg = await response.Content.ReadAsStringAsync();
                AppLogger.Error($"Auth failed: {errorMsg}");
                OnError?.Invoke("Auth Error", errorMsg);
                return null;
            }

            // Case-insensitive binding lets camelCase JSON fill the model's properties.
            var loginResponse = System.Text.Json.JsonSerializer.Deserialize<InventoryLoginResponse>(
                await response.Content.ReadAsStringAsync(), 
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            
            // A body that deserializes to null is returned as null and leaves the cache as it was.
            if (loginResponse != null)
            {
                _cachedAuth = loginResponse;
                _cachedAuthTime = DateTime.UtcNow;
            }

            return loginResponse;
        }
        catch (Exception ex)
        {
            AppLogger.Error("Auth exception", ex);
            OnError?.Invoke("Auth Exception", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// DateTime.MinValue makes the first cache check fail, so the first call always logs in.
    /// </summary>
    private DateTime _cachedAuthTime = DateTime.MinValue;

    private async Task ProcessScanTask()
    {
        // When authentication fails the scan stops at once, so no rows are written and
        // _lastScanTime and the registry keep their old values.
        var loginResponse = await AuthenticateAsync();
        if (loginResponse == null) return;

        var currentScanTime = DateTime.Now;
        // Example: with InventoryBackScanDays of 7 and a scan at 09:00, the limit is 09:00 seven
        // days earlier, and an older or MinValue _lastScanTime is raised to it.
        var minAllowedDate = currentScanTime.AddDays(-loginResponse.InventoryBackScanDays);
        
        // Ensure _lastScanTime doesn't go back further than InventoryBackScanDays
        if (_lastScanTime < minAllowedDate)
        {
            _lastScanTime = minAllowedDate;
        }

        // Folders that do not exist are skipped without a log entry.
        var folders = GetMonitoredFolders();
        var filesToProcess = new List<string>();

        foreach (var folder in folders)
        {
            if (Directory.Exists(folder))
            {
                // GetFiles lists only the folder's top level; the suffix test then keeps names
                // ending in ".lin" in any letter case.
                var files = Directory.GetFiles(folder, "*.*")
                                   .Where(f => f.EndsWith(".lin", StringComparison.OrdinalIgnoreCase))
                                   .ToList();
                
                // 성능 최적화: 데이터베이스에서 전체 결과를 메모리로 한 번에 가져옴
                using var dbContext = new InventoryContext();
                // All successful results are loaded once per folder and keyed by estimate file name,
                // ignoring case, with the latest UpdatedAt of the file's rows. This avoids one query
                // per file. One file can have several rows, one per Vin.
                var dbResults = (await dbContext.EmsInventoryResults
                    .Where(r => r.IsSuccess)
                    .Select(r => new { r.EstimateFile, r.UpdatedAt })
                    .ToListAsync())
                    .GroupBy(r => r.EstimateFile, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Max(r => r.UpdatedAt), StringComparer.OrdinalIgnoreCase);

                 foreach (var file in files)
                 {
                     // The name without extension is the dictionary key: "C:\Est\ABC123.LIN" gives
                     // "ABC123", which also matches a row stored as "abc123" because the
                     // dictionary ignores case.
                     var fileName = Path.GetFileNameWithoutExtension(file);
                     
                     // 파일 수정 시간 비교
                     var lastWrite = new FileInfo(file).LastWriteTime;
                     
                     // A file is picked up when no successful row exists for its name, or when the
                     // file was written after the row's UpdatedAt, so a failed file is tried again
                     // on the next scan. UpdatedAt is stamped with DateTime.Now
                     // when the file is processed. So a file written at 10:00 and processed at
                     // 10:05 is skipped on later scans until it is written again. Both values are
                     // local time.
                     if (!dbResults.TryGetValue(fileName, out var dbUpdatedAt) || lastWrite > dbUpdatedAt)
                     {
                         filesToProcess.Add(file);
                     }
                 }
            }
        }

        // With nothing to process the scan time still advances and is persisted, and no events are
        // raised.
        if (!filesToProcess.Any())
        {
            _lastScanTime = currentScanTime;
            SaveLastScanTimeToRegistry(_lastScanTime);
            return;
        }

        int totalFilesWithMatches = 0;
        int totalPartsFound = 0;

        // Files are handled one after another; each upload is awaited before the next file starts.
        foreach (var file in filesToProcess)
        {
            var fileName = Path.GetFileNameWithoutExtension(file);
            var lastWrite = new FileInfo(file).LastWriteTime;
            
            using var dbContext = new InventoryContext();
            // Querying again just before processing skips a file that gained a successful row
            // after the folder lookup, such as one written by a direct ProcessSingleFileAsync
            // call.
            var existing = await dbContext.EmsInventoryResults.FirstOrDefaultAsync(r => r.EstimateFile == fileName && r.IsSuccess && r.UpdatedAt >= lastWrite);
            
            // 캐시된 결과가 있고 파일 수정 시간이 캐시 시점나 같거나 이전이면 건너뜀
            if (existing != null && lastWrite <= existing.UpdatedAt)
            {
                continue;
            }

            // The DB update part prints empty when no row was found.
            AppLogger.Info($"[Scan] Processing file: {fileName} (File date: {lastWrite:HH:mm:ss}, DB update: {existing?.UpdatedAt:HH:mm:ss})");
            
            // HasMatch is 0 or 1 per file, so the first sum counts files, not parts. Files with 2,
            // 0 and 5 parts give totals of 2 and 7.
            var (hasFileMatch, partsCount) = await ProcessSingleFileAsync(file);
            if (hasFileMatch > 0)
            {
                totalFilesWithMatches += hasFileMatch;
                totalPartsFound += partsCount;
            }
        }

        if (totalFilesWithMatches > 0)
        {
            OnMatchesFound?.Invoke(totalFilesWithMatches, totalPartsFound);
        }

        // The time stored is the one taken before any file was processed, not the time the scan
        // ended.
        _lastScanTime = currentScanTime;
        SaveLastScanTimeToRegistry(_lastScanTime);
    }

    public async Task<(int HasMatch, int PartsCount)> ProcessSingleFileAsync(string file)
    {
        // A path already in flight, compared ignoring case, returns (0, 0) without writing any
        // database row.
        if (!_currentlyProcessing.TryAdd(file, 1)) return (0, 0); // 멤모리상 이미 처리중인지 체크(병렬 처리 방지)

        try
        {
            // Within a scan this usually reuses the five-minute cache, so no extra login request
            // is made.
            var loginResponse = await AuthenticateAsync();
            if (loginResponse == null) 
            {
                // 인증 정보가 없으면 등록된 파일이 일단 업데이트 차감이 안되는 문제 방지 위해 실패 표시
                await SaveFailureResultAsync(file, "Authentication failed.");
                return (0, 0);
            }

            // The credentials are read again because the upload sends them as request headers.
            var clientId = RegistryService.ReadValue("ClientId");
            var clientKey = RegistryService.ReadValue("ClientKey");

            // POST API
            var baseUrl = _config["Api:PkApiBaseUrl"] ?? throw new InvalidOperationException("Api:PkApiBaseUrl is not configured.");
            var uploadPath = _config["Api:PkApiUploadPath"] ?? "/v5/inventory-collect-parts";
            // Trimming both sides leaves exactly one slash between them, even when the base ends
            // with one and the path starts with one.
            string finalApiUrl = baseUrl.TrimEnd('/') + "/" + uploadPath.TrimStart('/');

            var items = LinFileReader.ReadLineItems(file);
            var fileName = Path.GetFileNameWithoutExtension(file);
            
            // A path with no directory part gives an empty folder string.
            var folder = Path.GetDirectoryName(file) ?? "";
            // The uppercase extension is tried first, then lowercase. A file named as the estimate,
            // or as the estimate with one V, A or B added, matches, so another estimate whose name
            // only starts with this one is not picked up. The first hit is used. When none is
            // found, an empty path is passed on.
            Func<string, bool> isSibling = f => Path.GetFileNameWithoutExtension(f)[fileName.Length..].ToUpper() is "" or "V" or "A" or "B";
            var vehFile = Directory.GetFiles(folder, $"{fileName}*.VEH").FirstOrDefault(isSibling) 
                       ?? Directory.GetFiles(folder, $"{fileName}*.veh").FirstOrDefault(isSibling) 
                       ?? "";
            var header = LinFileReader.ReadVehicleHeader(vehFile);
            
            // AD1 파일 정보 읽기 (클레임번호, 보험사 등) - 파일명이 대소문자 구별 없이 매칭되도록 처리
            var ad1File = Directory.GetFiles(folder, $"{fileName}*.AD1").FirstOrDefault(isSibling) 
                       ?? Directory.GetFiles(folder, $"{fileName}*.ad1").FirstOrDefault(isSibling) 
                       ?? "";
            // The AD1 data is written into the same header object that the VEH file filled.
            LinFileReader.PopulateAd1Info(ad1File, header);

            // Only year, make and model are required; Vin, insurer and claim number may be empty.
            if (string.IsNullOrWhiteSpace(header.Year) || string.IsNullOrWhiteSpace(header.Make) || string.IsNullOrWhiteSpace(header.Model))
            {
                // Passing the header means the failure row is looked up and stored under this
                // file's Vin.
                await SaveFailureResultAsync(file, "Missing required vehicle header data.", header);
                return (0, 0);
            }

            // LastModified and EmsDate both come from the file's local last-write time, to the
            // second, with no time zone offset.
            var requestBody = new EmsVehicleDto
            {
                FileName = fileName,
                PartsItemList = items,
                FromTask = true,
                LastModified = File.GetLastWriteTime(file).ToString("yyyy-MM-ddTHH:mm:ss"),
                EmsDate = File.GetLastWriteTime(file).ToString("yyyy-MM-ddTHH:mm:ss"),
                Year = header.Year,
                Make = header.Make,
                Model = header.Model,
                Vin = header.Vin,
                Insurer = header.Insurer,
                ClaimNumber = header.ClaimNumber,
                NotificationEmails = GetNotificationEmails()
            };

            AppLogger.Info($"[Upload] Starting upload for {fileName} (Items: {items.Count}, VIN: {header.Vin}) to {baseUrl}");

            using var client = new HttpClient();
            // Every upload carries the client credentials plus the machine id and workstation name
            // as headers.
            client.DefaultRequestHeaders.Add("pk-client-id", clientId);
            client.DefaultRequestHeaders.Add("client-key", clientKey);
            client.DefaultRequestHeaders.Add("pk-machine-id", RegistryService.ReadMachineId());
            client.DefaultRequestHeaders.Add("pk-workstation", Environment.MachineName);

            var content = new StringContent(System.Text.Json.JsonSerializer.Serialize(requestBody), System.Text.Encoding.UTF8, "application/json");
            var response = await client.PostAsync(finalApiUrl, content);
            
            // The body is read before the status check so it can serve as the failure message or
            // be parsed as the match result.
            var responseString = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
            {
                // 서버에서 이미 처리되었거나(409) 등록되지 않은 등의 케이스 무시 (재시도 루프 방지)
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
                {
                    // A 409 is stored as a success with a fresh UpdatedAt, so the scan leaves this
                    // file alone until it is written again.
                    AppLogger.Info($"[Upload] File {fileName} already recorded in cloud database (409 Conflict). Marking as processed locally.");
                    using var dbContext = new InventoryContext();
                    // The lookup uses both file name and Vin; a row for the same file under a
                    // different Vin is not touched, and a new row is added instead.
                    var existing = await dbContext.EmsInventoryResults.FirstOrDefaultAsync(r => r.EstimateFile == fileName && r.Vin == header.Vin);
                    if (existing != null)
                    {
                        existing.UpdatedAt = DateTime.Now;
                        existing.IsSuccess = true;
                        existing.ErrorMessage = string.Empty;
                    }
                    else
                    {
                        // The new row has no parts and IsMatchFound set to false.
                        dbContext.EmsInventoryResults.Add(new EmsInventoryResult
                        {
                            UpdatedAt = DateTime.Now,
                            EstimateFile = fileName,
                            Vin = header.Vin,
                            Year = header.Year,
                            Make = header.Make,
                            Model = header.Model,
                            Detail = "Already audited in cloud",
                            UploadPayload = string.Empty,
                            IsMatchFound = false,
                            IsSuccess = true
                        });
                    }
                    await dbContext.SaveChangesAsync();
                    // This path returns no match and does not raise OnEstimateProcessed.
                    return (0, 0);
                }

                AppLogger.Error($"[Upload] Failed for {fileName}: {responseString}");
                // Any other failure stores the response body as the error, together with the sent
                // payload.
                await SaveFailureResultAsync(file, responseString, header, System.Text.Json.JsonSerializer.Serialize(requestBody));
                return (0, 0);
            }

            AppLogger.Info($"[Upload] Success for {fileName}. Processing response matches...");

            var partsToSave = new List<EmsInventoryResultPart>();
            // A null result or missing Parts leaves partsToSave empty, and the upload is still
            // saved as a success with no matches.
            var parsedDto = System.Text.Json.JsonSerializer.Deserialize<EmsPartsMatchDto>(responseString, 
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (parsedDto?.Parts != null)
            {
                // The set spans all entries, and within each entry MatchResult is read before
                // VendorParts. Part "X1" found in entry one's matches and entry two's vendor parts
                // is saved once, with entry one's data.
                var distinctPartsSet = new HashSet<string>();
                foreach (var part in parsedDto.Parts.Values)
                {
                    // matchResult 안의 부품을 parts 테이블에 저장
                    if (part.MatchResult != null)
                    {
                        foreach (var match in part.MatchResult)
                        {
                            if (!string.IsNullOrWhiteSpace(match.PartsNumber) && distinctPartsSet.Add(match.PartsNumber))
                            {
                                partsToSave.Add(new EmsInventoryResultPart
                                {
                                    PartsNumber = match.PartsNumber,
                                    Description = match.PartsNames?.FirstOrDefault() ?? "",
                                    Price = match.ListPrice,
                                    Source = match.InventorySource ?? "UNKNOWN"
                                });
                            }
                        }
                    }

                    // VendorParts 부품 각각 저장
                    if (part.VendorParts != null)
                    {
                        foreach (var vendor in part.VendorParts)
                        {
                            if (!string.IsNullOrWhiteSpace(vendor.PartsNumber) && distinctPartsSet.Add(vendor.PartsNumber))
                            {
                                partsToSave.Add(new EmsInventoryResultPart
                                {
                                    PartsNumber = vendor.PartsNumber,
                                    Description = vendor.PartsNames?.FirstOrDefault() ?? "",
                                    Price = vendor.ListPrice,
                                    Source = vendor.InventorySource ?? "UNKNOWN"
                                });
                            }
                        }
                    }
                }
            }

            // Parts are included so the old part rows can be removed before the new list is
            // attached.
            using var dbSuccessContext = new InventoryContext();
            var existingSuccess = await dbSuccessContext.EmsInventoryResults
                .Include(r => r.Parts)
                .FirstOrDefaultAsync(r => r.EstimateFile == fileName && r.Vin == header.Vin);

            if (existingSuccess != null)
            {
                existingSuccess.UpdatedAt = DateTime.Now;
                existingSuccess.Detail = responseString;
                existingSuccess.UploadPayload = System.Text.Json.JsonSerializer.Serialize(requestBody);
                // IsMatchFound is true whenever at least one distinct part number was collected.
                existingSuccess.IsMatchFound = partsToSave.Count > 0;
                existingSuccess.IsSuccess = true;
                existingSuccess.ErrorMessage = string.Empty;
                
                // 기존 파트 정리 및 새 파트 추가
                dbSuccessContext.EmsInventoryResultParts.RemoveRange(existingSuccess.Parts);
                // The new list replaces the old one after the old rows have been marked for
                // deletion.
                existingSuccess.Parts = partsToSave;
            }
            else
            {
                dbSuccessContext.EmsInventoryResults.Add(new EmsInventoryResult
                {
                    UpdatedAt = DateTime.Now,
                    EstimateFile = fileName,
                    Vin = header.Vin,
                    Year = header.Year,
                    Make = header.Make,
                    Model = header.Model,
                    Detail = responseString,
                    UploadPayload = System.Text.Json.JsonSerializer.Serialize(requestBody),
                    IsMatchFound = partsToSave.Count > 0,
                    IsSuccess = true,
                    Parts = partsToSave
                });
            }
            await dbSuccessContext.SaveChangesAsync();

            // Raised only after the save above has finished.
            OnEstimateProcessed?.Invoke(fileName, header, partsToSave.Count > 0, partsToSave.Count);

            bool hasMatch = partsToSave.Count > 0;
            AppLogger.Info($"[Upload] Finished {fileName}. Found {partsToSave.Count} matching parts in inventory.");
            // Returns the 0 or 1 flag with the count, so ProcessScanTask can total files and parts
            // separately.
            return (hasMatch ? 1 : 0, partsToSave.Count);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Error processing {file}", ex);
            // No header is passed here, so the row is matched and stored using a new
            // VehicleHeader's values rather than this file's vehicle data.
            await SaveFailureResultAsync(file, ex.Message);
            return (0, 0);
        }
        finally
        {
            // Removing the entry in finally lets the path be processed again even after an
            // exception.
            _currentlyProcessing.TryRemove(file, out _);
        }
    }

    /// <summary>
    /// Finds or creates the row for the file name and Vin and marks it failed. A row that was
    /// previously successful is overwritten and its parts are deleted. Errors while saving are
    /// logged and never thrown.
    /// </summary>
    private async Task SaveFailureResultAsync(string file, string errorMessage, VehicleHeader? header = null, string uploadPayload = "")
    {
        try
        {
            var fileName = Path.GetFileNameWithoutExtension(file);
            AppLogger.Warning($"[Database] Recording processing failure for {fileName}: {errorMessage}");
            
            // Without a header, both the lookup and the stored vehicle fields come from a new
            // VehicleHeader.
            var effectiveHeader = header ?? new VehicleHeader();
            using var dbContext = new InventoryContext();
            
            var result = await dbContext.EmsInventoryResults
                .Include(r => r.Parts)
                .FirstOrDefaultAsync(r => r.EstimateFile == fileName && r.Vin == effectiveHeader.Vin);

            // Once IsSuccess is false this row no longer counts in the scan's success lookup, so
            // the file is tried again on the next scan.
            if (result != null)
            {
                result.UpdatedAt = DateTime.Now;
                result.Year = effectiveHeader.Year;
                result.Make = effectiveHeader.Make;
                result.Model = effectiveHeader.Model;
                result.Vin = effectiveHeader.Vin;
                result.Detail = errorMessage;
                result.UploadPayload = uploadPayload;
                result.IsMatchFound = false;
                result.IsSuccess = false;
                result.ErrorMessage = errorMessage;
                
                // Parts are removed from the context and also cleared from the navigation list, so
                // the save does not bring them back.
                if (result.Parts.Count > 0)
                {
                    dbContext.EmsInventoryResultParts.RemoveRange(result.Parts);
                    result.Parts = new List<EmsInventoryResultPart>();
                }
            }
            else
            {
                dbContext.EmsInventoryResults.Add(new EmsInventoryResult
                {
                    UpdatedAt = DateTime.Now,
                    EstimateFile = fileName,
                    Year = effectiveHeader.Year,
                    Make = effectiveHeader.Make,
                    Model = effectiveHeader.Model,
                    Vin = effectiveHeader.Vin,
                    Detail = errorMessage,
                    UploadPayload = uploadPayload,
                    IsMatchFound = false,
                    IsSuccess = false,
                    ErrorMessage = errorMessage
                });
            }
            
            await dbContext.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // A failure to record the failure is only logged, so the caller continues normally.
            AppLogger.Error($"Failed to save failure result for {file}", ex);
        }
    }

    public List<string> GetMonitoredFolders()
    {
        // 단일(SyncFolder) 또는 다중(SyncFolders - 세미콜론 구분) 폴더 설정 모두 지원
        var foldersStr = RegistryService.ReadValue("SyncFolders");
        if (string.IsNullOrWhiteSpace(foldersStr))
        {
            foldersStr = RegistryService.ReadValue("SyncFolder");
        }
        // Entries are split on ';' with empty ones dropped: "C:\A;;C:\B;" gives two folders.
        // Entries are not trimmed.
        return foldersStr.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    private List<string> GetNotificationEmails()
    {
        var emails = RegistryService.ReadValue("NotificationEmails");
        // Uses the same ';' splitting as the folder list; each address is sent as it is.
        return emails.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    public async Task RunCleanupAsync()
    {
        try
        {
            var retentionDays = RegistryService.GetRetentionDaysFromRegistry();
            // Example: with 30 retention days, rows whose local UpdatedAt is more than 30 days
            // before now are deleted.
            var cutoff = DateTime.Now.AddDays(-retentionDays);
            
            using var dbContext = new InventoryContext();
            // ExecuteDeleteAsync runs one bulk delete in the database without loading or tracking
            // the rows, and returns the number of rows removed.
            var deletedCount = await dbContext.EmsInventoryResults
                .Where(r => r.UpdatedAt < cutoff)
                .ExecuteDeleteAsync();
                
            AppLogger.Info($"Cleanup: {deletedCount} removed.");
        }
        catch (Exception ex)
        {
            AppLogger.Error("Cleanup failed", ex);
        }
    }
}
