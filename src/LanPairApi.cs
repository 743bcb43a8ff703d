/*
 * Gates and serves the phone pairing endpoints of the print service. Guard runs before each
 * request and checks, in order, that the peer is on a private network, that the Host header names
 * this PC and that the Origin is allowed. It then classifies the route to decide whether the
 * request passes freely, needs a device secret, or may use the six-digit code. A device that
 * passes is stored in the request items, so handlers read it back through DeviceOf without
 * checking the secret again. Map registers the claim, self-view and refresh endpoints for phones,
 * plus device admin, QR and policy endpoints that answer only loopback callers.
 */
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using QRCoder;

namespace PrintAgent;

/// <summary>
/// The LAN pairing protocol — lives inside the local print service.
///
/// FLOW
///   1. The agent shows a 6-digit code and a QR carrying the pairing URL.
///   2. The phone CLAIMS a device with that code and gets a device secret.
///   3. From then on every request from that phone sends the secret in the
///      X-VelveRia-Device header, so it never has to appear in a URL.
/// </summary>
public static class LanPairApi
{
    public const int PairApiVersion = 1;
    /// <summary>
    /// Key under which Guard stores the checked device in HttpContext.Items, for the handlers later
    /// in the same request.
    /// </summary>
    const string DeviceItem = "tv.lanDevice";

    /// <summary>
    /// Error returns an IResult for the minimal-API handlers, while Write below sets the status and
    /// writes the same { code, error } body directly, for Guard, which has no result to return.
    /// </summary>
    static IResult Error(int status, string code, string error) =>
        Results.Json(new { code, error }, statusCode: status);

    static Task Write(HttpContext ctx, int status, string code, string error)
    {
        ctx.Response.StatusCode = status;
        return ctx.Response.WriteAsJsonAsync(new { code, error });
    }

    /// <summary>
    /// <para>The pairing transport: route policy, CORS, then a device token, then the
    /// temporary 6-digit code.</para>
    /// </summary>
    public static async Task Guard(HttpContext ctx, Func<Task> next, string[] allowedOrigins)
    {
        // A peer that is not on a private network gets a bare 403 with no body, before any other
        // check runs.
        var peer = ctx.Connection.RemoteIpAddress;
        if (!LanAccess.IsPrivate(peer))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        // DNS-rebinding defence: only host names that really address this PC are accepted.
        var host = ctx.Request.Headers.Host.ToString();
        if (!LanGuard.HostAllowed(host, Environment.MachineName))
        {
            await Write(ctx, StatusCodes.Status403Forbidden, "LAN_HOST_NOT_ALLOWED",
                "Địa chỉ máy không hợp lệ. Dùng IP nội bộ của máy tính.");
            return;
        }

        // An empty Origin, as sent by non-browser clients, still goes through OriginAllowed, and
        // the CORS headers below are added only when an origin was sent.
        var origin = ctx.Request.Headers.Origin.ToString();
        if (!LanGuard.OriginAllowed(origin, allowedOrigins))
        {
            ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
            return;
        }

        if (origin.Length > 0) Cors(ctx, origin);

        // Preflights end here with 204 once the CORS headers are set, so they never reach the
        // lockout or the code checks and never count as failures.
        if (HttpMethods.IsOptions(ctx.Request.Method)) { ctx.Response.StatusCode = StatusCodes.Status204NoContent; return; }

        var route = LanGuard.Classify(ctx.Request.Method, ctx.Request.Path.Value ?? "/");
        if (route is LanRoute.Admin or LanRoute.Denied)
        {
            await Write(ctx, StatusCodes.Status403Forbidden, "LAN_FORBIDDEN",
                "Chức năng này chỉ dùng trên chính máy tính chạy công cụ in.");
            return;
        }

        // Public routes pass before the lockout check, so a blocked address can still reach them.
        if (route == LanRoute.Public) { await next(); return; }

        // Too many bad codes from this address in a row.
        if (LanAccess.Blocked(peer))
        {
            await Write(ctx, StatusCodes.Status429TooManyRequests, "PAIR_LOCKED",
                "Nhập sai mã ghép nối quá nhiều lần, thử lại sau 10 phút.");
            return;
        }

        // Redeeming the code, before a device exists.
        if (route == LanRoute.Claim) { await next(); return; }

        // ---- A device secret ---------------------------------------------------------
        var deviceHeader = ctx.Request.Headers[LanDevices.TokenHeader].ToString();
        // When a device header is present it alone decides the request, and the six-digit code
        // below is never tried as a fallback.
        if (deviceHeader.Length > 0)
        {
            var (result, device) = LanDevices.Check(deviceHeader, LanGuard.RemoteText(peer));
            if (result == TokenCheck.Ok)
            {
                ctx.Items[DeviceItem] = device;
                LanAccess.RecordSuccess(peer);
                await next();
                return;
            }
            // An expired secret is not recorded as a failure, so a phone holding a stale secret
            // does not lock out its address; every other non-Ok result is recorded.
            if (result == TokenCheck.Expired)
            {
                await Write(ctx, StatusCodes.Status401Unauthorized, "DEVICE_TOKEN_EXPIRED",
                    "Phiên ghép nối của điện thoại đã hết hạn. Ghép lại bằng mã trên máy tính.");
                return;
            }
            LanAccess.RecordFailure(peer);
            await Write(ctx, StatusCodes.Status401Unauthorized, "DEVICE_REVOKED",
                "Điện thoại chưa được ghép hoặc đã bị thu hồi trên máy tính. Ghép lại bằng mã 6 số.");
            return;
        }

        // Token-only routes never accept the shared code.
        if (route == LanRoute.TokenOnly)
        {
            await Write(ctx, StatusCodes.Status401Unauthorized,
                "PAIR_TOKEN_REQUIRED", "Cần ghép nối điện thoại với máy tính trước.");
            return;
        }
        // Device routes accept the code only while the legacy code is allowed.
        if (route == LanRoute.Device && !LanDevices.AllowLegacyCode)
        {
            await Write(ctx, StatusCodes.Status401Unauthorized,
                "PAIR_TOKEN_REQUIRED", "Máy tính chỉ nhận điện thoại đã ghép nối. Ghép lại bằng mã 6 số ở Cài đặt › Máy in.");
            return;
        }

        // ---- The 6-digit code --------------------------------------------------------
        // The header is the channel; the legacy pairing page may carry it in ?code=.
        var body = ctx.Request.Headers[LanAccess.Header].ToString();
        // Only the legacy pairing page falls back to the query string; on every other route a
        // missing header means an empty code.
        if (body.Length == 0 && route == LanRoute.LegacyPairPage) body = ctx.Request.Query["code"].ToString();

        // An empty code is counted as a failure just like a wrong one; only the message differs.
        if (!LanAccess.CodeMatches(body))
        {
            LanAccess.RecordFailure(peer);
            await Write(ctx, StatusCodes.Status401Unauthorized, "PAIR_REQUIRED",
                body.Length == 0 ? "Thiếu mã ghép nối." : "Sai mã ghép nối.");
            return;
        }

        LanAccess.RecordSuccess(peer);
        await next();
    }

    /// <summary>CORS headers for an allowed origin; the shop PC's own gate sends the same.</summary>
    internal static void Cors(HttpContext ctx, string origin)
    {
        // The exact origin is echoed rather than a wildcard, and Vary: Origin keeps cached
        // responses separate per origin; the private-network header answers browser preflights
        // from pages that reach a LAN address.
        ctx.Response.Headers.AccessControlAllowOrigin = origin;
        ctx.Response.Headers.Vary = "Origin";
        ctx.Response.Headers.AccessControlAllowHeaders =
            "Content-Type, Authorization, X-VelveRia-Pair, X-VelveRia-Device";
        ctx.Response.Headers.AccessControlAllowMethods = "GET, POST, OPTIONS";
        ctx.Response.Headers["Access-Control-Allow-Private-Network"] = "true";
    }

    /// <summary>Only the operator's own browser on this PC may manage the device list.</summary>
    internal static bool IsLocal(HttpContext ctx)
    {
        var a = ctx.Connection.RemoteIpAddress;
        return a != null && System.Net.IPAddress.IsLoopback(a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a);
    }

    static LanDevice? DeviceOf(HttpContext ctx)
    {
        // Reuses the device Guard stored. Otherwise it checks the header again, passing a null
        // address when the connection has none, and a missing header or any non-Ok result yields
        // null.
        if (ctx.Items.TryGetValue(DeviceItem, out var d) && d is LanDevice ok) return ok;
        var header = ctx.Request.Headers[LanDevices.TokenHeader].ToString();
        var (result, device) = LanDevices.Check(header, ctx.Connection.RemoteIpAddress is { } p
            ? LanGuard.RemoteText(p) : null);
        return result == TokenCheck.Ok ? device : null;
    }

    /// <summary>Public view of a device — no secret, no hash.</summary>
    static object DeviceInfo(LanDevice d, string? token = null) => new
    {
        token,                  // ONLY on claim/refresh
        tokenHeader = token is null ? null : LanDevices.TokenHeader,
        deviceId = d.Id,
        deviceName = d.Name,
        expiresAt = d.ExpiresAt,
        // The page re-issues the secret a week before it expires.
        refreshAfter = d.ExpiresAt.AddDays(-LanDevices.RefreshWindowDays),
        agentId = LanDevices.AgentId,
        machineName = Environment.MachineName,
        agentVersion = typeof(LanPairApi).Assembly.GetName().Version?.ToString(3),
    };

    /// <summary>
    /// Combines the listener status from LanAccess with the device policy from LanDevices into the
    /// payload the local settings panel reads. The admin endpoints return it after every change, so
    /// the panel redraws from that one response.
    /// </summary>
    public static object AdminView()
    {
        var s = LanAccess.Status();
        var p = LanDevices.Policy();
        return new
        {
            lan = new
            {
                s.Enabled,
                s.Listening,
                s.Code,
                s.Port,
                s.Addresses,
                s.PairUrls,
                s.Firewall,
                s.PublicNetwork,
                s.Error,
                s.FirewallPublic,
                s.FirewallBlocked,
                s.Program,
            },
            agentId = p.AgentId,
            agentVersion = typeof(LanPairApi).Assembly.GetName().Version?.ToString(3),
            machineName = Environment.MachineName,
            allowLegacyCode = p.AllowLegacyCode,
            tokenDays = p.TokenDays,
            maxDevices = p.MaxDevices,
            devices = p.Devices,                    // already views — no secrets
            discovery = LanDiscovery.State,
        };
    }

    public static void Map(WebApplication app)
    {
        // The only unauthenticated write. Rate-limited.
        app.MapPost("/pair/claim", (HttpContext ctx, PairClaimRequest? body) =>
        {
            // Claims from other machines are refused while the LAN listener is off, but a loopback
            // caller may claim regardless.
            var peer = ctx.Connection.RemoteIpAddress;
            if (!IsLocal(ctx) && !LanAccess.Listening)
                return Error(StatusCodes.Status403Forbidden, "LAN_OFF", "Máy tính chưa bật \"In từ điện thoại\".");
            // The claim lockout is checked before the code, so while it holds even a correct code
            // is refused.
            if (LanDevices.ClaimsLocked())
                return Error(StatusCodes.Status429TooManyRequests, "PAIR_LOCKED",
                    "Có quá nhiều lần nhập sai mã. Thử lại sau 10 phút hoặc đổi mã trên máy tính.");

            // A wrong code counts twice: against the peer address in LanAccess and against the
            // claim counter in LanDevices.
            if (!LanAccess.CodeMatches(body?.Code))
            {
                LanAccess.RecordFailure(peer);
                LanDevices.RecordClaimFailure();
                return Error(StatusCodes.Status401Unauthorized, "PAIR_CODE_INVALID",
                    string.IsNullOrWhiteSpace(body?.Code)
                        ? "Thiếu mã ghép nối."
                        : "Sai mã ghép nối. Xem mã 6 số trên máy tính (Cài đặt máy in › In từ điện thoại).");
            }
            LanAccess.RecordSuccess(peer);

            // Claim returns null when no device can be added, which is answered with 409.
            // Otherwise it returns the device and the secret, which is sent back only here and in
            // refresh.
            var claim = LanDevices.Claim(body!.DeviceName, body.Platform, body.DeviceKey,
                LanGuard.RemoteText(peer));
            if (claim is null)
                return Error(StatusCodes.Status409Conflict, "PAIR_DEVICE_LIMIT",
                    $"Máy tính đã ghép đủ {LanDevices.MaxDevices} thiết bị. Thu hồi bớt thiết bị cũ trên máy tính rồi thử lại.");

            // The log line carries the id, name and address, never the secret.
            app.Logger.LogInformation("LAN pair: device {Id} '{Name}' from {Ip}", claim.Device.Id,
                claim.Device.Name, LanGuard.RemoteText(peer));
            return Results.Json(DeviceInfo(claim.Device, claim.Token));
        });

        app.MapGet("/pair/me", (HttpContext ctx) =>
        {
            // The device view is sent without a token, so the secret is never echoed back on this
            // route.
            var d = DeviceOf(ctx);
            return d is null
                ? Error(StatusCodes.Status401Unauthorized, "PAIR_TOKEN_REQUIRED", "Cần ghép nối điện thoại với máy tính trước.")
                : Results.Json(DeviceInfo(d));
        });

        app.MapPost("/pair/refresh", (HttpContext ctx) =>
        {
            var d = DeviceOf(ctx);
            if (d is null) return Error(StatusCodes.Status401Unauthorized, "PAIR_TOKEN_REQUIRED", "Cần ghép nối điện thoại với máy tính trước.");
            // Refresh yields a new secret or null, and the device is then read back so the
            // response carries its new expiry. Null from either step is reported as revoked.
            var fresh = LanDevices.Refresh(d.Id);
            var nd = fresh is null ? null : LanDevices.Get(d.Id);
            return fresh is null || nd is null
                ? Error(StatusCodes.Status401Unauthorized, "DEVICE_REVOKED", "Điện thoại đã bị thu hồi trên máy tính.")
                : Results.Json(DeviceInfo(nd, fresh));
        });

        // The device settings panel — local only.
        app.MapGet("/Agent/Lan/Devices", (HttpContext ctx) =>
            IsLocal(ctx) ? Results.Json(AdminView()) : Results.StatusCode(StatusCodes.Status403Forbidden));

        app.MapPost("/Agent/Lan/Devices/RevokeAll", (HttpContext ctx) =>
        {
            if (!IsLocal(ctx)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            LanDevices.RevokeAll();
            return Results.Json(AdminView());
        });

        app.MapPost("/Agent/Lan/Devices/{id}/Revoke", (HttpContext ctx, string id) =>
        {
            if (!IsLocal(ctx)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Revoke returning false, for example on an unknown or already revoked id, gives 404
            // instead of the admin view.
            return LanDevices.Revoke(id)
                ? Results.Json(AdminView())
                : Error(StatusCodes.Status404NotFound, "DEVICE_NOT_FOUND", "Không có thiết bị này (có thể đã thu hồi).");
        });

        // QR generated here.
        app.MapGet("/Agent/Lan/Qr", (HttpContext ctx, string? address) =>
        {
            if (!IsLocal(ctx)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            var addrs = LanAccess.LocalAddresses();
            // The requested address is used only if it is one of this PC's own LAN addresses;
            // otherwise the first one is taken, so the QR always points at this machine.
            var ip = address is { Length: > 0 } && addrs.Contains(address) ? address : addrs.FirstOrDefault();
            if (ip is null) return Error(StatusCodes.Status404NotFound, "LAN_NO_ADDRESS", "Máy chưa có IP mạng nội bộ.");
            using var gen = new QRCodeGenerator();
            // The QR encodes the pairing URL with the current code at error-correction level M,
            // and GetGraphic(8) draws 8 pixels per module.
            using var data = gen.CreateQrCode(LanAccess.PairUrl(ip, LanAccess.Port, LanAccess.Current.Code),
                QRCodeGenerator.ECCLevel.M);
            return Results.File(new PngByteQRCode(data).GetGraphic(8), "image/png");
        });

        app.MapPost("/Agent/Lan/Policy", (HttpContext ctx, LanPolicyRequest body) =>
        {
            if (!IsLocal(ctx)) return Results.StatusCode(StatusCodes.Status403Forbidden);
            // Either field may be left out of the JSON and then reaches SetPolicy as null.
            LanDevices.SetPolicy(body?.AllowLegacyCode, body?.TokenDays);
            return Results.Json(AdminView());
        });
    }
}

/// <summary>
/// Every field is nullable because the claim body comes straight from the phone; the handler treats
/// a missing code as a failed attempt.
/// </summary>
public sealed record PairClaimRequest(string? Code, string? DeviceName, string? Platform, string? DeviceKey);
public sealed record LanPolicyRequest(bool? AllowLegacyCode, int? TokenDays);
