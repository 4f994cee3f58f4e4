/*
 * Hands a started app its session over a named pipe that is unique per start. The app connects and
 * writes one JSON line with its pid; the server accepts it only when that pid's identity is the
 * launched process's, then writes the SessionHandoff as one JSON line. Early exit of the launched
 * process, no client within the timeout, a client of unknown or other identity, and a broken pipe
 * each end the handoff with their own HandoffFailure.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace JalbeVik.Core.Session;

public sealed class SessionPipeServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private readonly string _productId;
    private readonly string _exePath;
    private readonly NamedPipeServerStream _pipe;
    private readonly List<ProcessIdentity> _proven = [];

    public SessionPipeServer(string productId, string exePath)
    {
        _productId = productId;
        _exePath = exePath;
        PipeName = Brand.TienToPipe + Guid.NewGuid().ToString("N");
        _pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
    }

    public string PipeName { get; }
    public ProcessIdentity? AcceptedProcessIdentity { get; private set; }
    /// <summary>Cac tien trinh ma pipe da chung minh la cua lan mo nay.</summary>
    public IReadOnlyList<ProcessIdentity> ProvenOwnedProcessIdentities => _proven;
    /// <summary>Ma thoat khi app con thoat truoc khi nhan phien.</summary>
    public int? MaThoatQuanSat { get; private set; }

    public async Task<HandoffFailure> ServeAsync(SessionHandoff handoff, ProcessIdentity launchedIdentity,
        TimeSpan timeout, CancellationToken ct, Process process)
    {
        using var han = CancellationTokenSource.CreateLinkedTokenSource(ct);
        han.CancelAfter(timeout);
        try
        {
            var ketNoi = _pipe.WaitForConnectionAsync(han.Token);
            var thoat = process.WaitForExitAsync(han.Token);
            if (await Task.WhenAny(ketNoi, thoat).ConfigureAwait(false) == thoat && !ketNoi.IsCompletedSuccessfully)
            {
                await thoat.ConfigureAwait(false);
                MaThoatQuanSat = process.ExitCode;
                return HandoffFailure.AppConThoatSom;
            }
            await ketNoi.ConfigureAwait(false);

            using var doc = new StreamReader(_pipe, Encoding.UTF8, false, 1024, leaveOpen: true);
            var dong = await doc.ReadLineAsync(han.Token).ConfigureAwait(false);
            if (dong is null) return HandoffFailure.PipeError;
            if (JsonSerializer.Deserialize<LoiChao>(dong, Json)?.Pid is not { } pid
                || ProcessIdentity.Capture(pid) is not { } danhTinh)
                return HandoffFailure.KhongBietClient;
            if (danhTinh != launchedIdentity)
            {
                Trace.WriteLine($"[pipe] {_productId}: pid {pid} khong phai {Path.GetFileName(_exePath)} vua mo");
                return HandoffFailure.WrongClient;
            }
            AcceptedProcessIdentity = danhTinh;
            _proven.Add(danhTinh);

            using var ghi = new StreamWriter(_pipe, new UTF8Encoding(false), 1024, leaveOpen: true);
            await ghi.WriteLineAsync(JsonSerializer.Serialize(handoff, Json).AsMemory(), han.Token).ConfigureAwait(false);
            await ghi.FlushAsync(han.Token).ConfigureAwait(false);
            // Windows drops what the client has not read when the server end closes.
            if (OperatingSystem.IsWindows()) _pipe.WaitForPipeDrain();
            return HandoffFailure.None;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return HandoffFailure.Timeout;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            return HandoffFailure.PipeError;
        }
    }

    public void Dispose() => _pipe.Dispose();

    private sealed record LoiChao(int? Pid);
}

/// <summary>Phien trao cho app con, gui dang JSON snake_case.</summary>
public sealed class SessionHandoff
{
    public string SessionId { get; init; } = "";
    public long SessionEpoch { get; init; }
    public string ProductId { get; init; } = "";
    public string RuntimeToken { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string? RuntimeTokenExpiresAt { get; init; }
    public int? RuntimeTokenExpiresInS { get; init; }
    public string? HostBootId { get; init; }
    public string LauncherVersion { get; init; } = "";
    public bool HasEntitlement { get; init; }
}
