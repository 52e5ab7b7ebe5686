/*
 * Provides two JSON endpoints that let a paired Remote hand its pairing to another client on the
 * same phone, plus a billing class that sells paid screens through Stripe's REST API. The create
 * endpoint authenticates by the X-LansaZa-Token header, applies the IP rule and the screen's plan,
 * then asks the pairing store for a code. The redeem endpoint resolves that code twice, running
 * the IP and plan checks in between. ScreenPlanBilling runs Checkout and Refresh under one
 * semaphore per account id, webhooks lead into Refresh, and Refresh recounts paid screens from the
 * subscription list into ScreenPlanStore.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LansaZa.Api.Services;

public static class RemoteHandoffEndpoints
{
	static IResult Error(int status, string message) =>
		Results.Json(new { ok = false, message }, statusCode: status);

	static void Headers(HttpContext ctx)
	{
		// Handoff responses carry codes and tokens, so they are kept out of caches and out of the
		// Referer header.
		ctx.Response.Headers.CacheControl = "no-store";
		ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
	}

	static async Task<T?> Body<T>(HttpContext ctx)
	{
		// Returns default (null for the records below) when the content type is not JSON, the
		// declared length exceeds 2048, or the JSON is malformed; each endpoint turns null into a
		// 400.
		if (!ctx.Request.HasJsonContentType() || ctx.Request.ContentLength > 2048) return default;
		var limit = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
		// Applying the 2048 cap to the server's body-size feature also bounds bodies sent without
		// Content-Length; going over it raises BadHttpRequestException, which is caught below.
		if (limit is { IsReadOnly: false }) limit.MaxRequestBodySize = 2048;
		try { return await ctx.Request.ReadFromJsonAsync<T>(ctx.RequestAborted); }
		catch (JsonException) { return default; }
		catch (BadHttpRequestException) { return default; }
	}

	sealed record Create(string Target);
	sealed record Redeem(string DisplayId, string Code, string Target);

	public static void MapRemoteHandoffEndpoints(this WebApplication app, string accessMode)
	{
		app.MapPost("/api/remotes/handoff", async (HttpContext ctx, DisplayRegistry registry, ScreenPlanStore plans) =>
		{
			Headers(ctx);
			var token = ctx.Request.Headers["X-LansaZa-Token"].ToString().Trim();
			// The empty check returns 401 for a missing header without a registry lookup.
			if (string.IsNullOrEmpty(token) || !registry.TryGetByToken(token, out _, out var display))
				return Error(401, "Pair this Remote first");
			if (RemoteAuthorization.EnforceTokenIp(accessMode, display, RemoteAuthorization.GetClientIpKey(ctx), token) is { } deniedAccess)
				return deniedAccess;
			if (!plans.Allows(display.DisplayId)) return Error(402, "This screen's slot is inactive");
			var body = await Body<Create>(ctx);
			// The pattern also rejects a null body or null Target, so only exactly "web" or "app"
			// gets through.
			if (body?.Target is not ("web" or "app")) return Error(400, "Choose the app or Web Remote");
			if (!registry.Pairing.CreateRemoteHandoff(display.DisplayId, token, body.Target, out var code, out var expiresAt))
				return Error(401, "Pairing expired");
			return Results.Json(new { ok = true, data = new { code, displayId = display.DisplayId, expiresAt } });
		});

		app.MapPost("/api/remotes/handoff/redeem", async (HttpContext ctx, DisplayRegistry registry, ScreenPlanStore plans) =>
		{
			Headers(ctx);
			var body = await Body<Redeem>(ctx);
			if (body is null || string.IsNullOrWhiteSpace(body.DisplayId) || body.DisplayId.Length > 200
				|| body.Code is null || body.Target is null)
				return Error(400, "Invalid same-phone link");
			// The first resolve passes false and supplies the member whose token the IP check
			// needs; only the second resolve, after the IP and plan checks, passes true.
			if (!registry.TryGetExisting(body.DisplayId, out var display)
				|| !registry.Pairing.ResolveRemoteHandoff(body.DisplayId, body.Code, body.Target, false, out var member))
				return Error(404, "This phone link expired or was already used. Open it again from the connected Remote.");
			if (RemoteAuthorization.EnforceTokenIp(accessMode, display, RemoteAuthorization.GetClientIpKey(ctx), member.Token) is { } deniedAccess)
				return deniedAccess;
			if (!plans.Allows(display.DisplayId)) return Error(402, "This screen's slot is inactive");
			// This can still fail if another request consumed the same code between the two
			// resolves, and that race is reported as 409 rather than 404.
			if (!registry.Pairing.ResolveRemoteHandoff(body.DisplayId, body.Code, body.Target, true, out member))
				return Error(409, "This phone link was already used. Open it again from the connected Remote.");
			// The new client receives the member's own token, role and id, the id being sent as
			// entitlementId.
			return Results.Json(new { ok = true, data = new { token = member.Token, displayId = display.DisplayId,
				role = member.Role, entitlementId = member.Id } });
		});
	}
}

public sealed class ScreenPlanBilling
{
	IHttpClientFactory clients;
	ScreenPlanStore plans;
		internal const string ClientName = "lansaza-stripe";
	/// <summary>
	/// Sent as the Stripe-Version header on every call, so response fields keep the shape the
	/// parsing below expects.
	/// </summary>
	const string Version = "2026-10-28.endive";
	readonly string _secret, _price, _webhook, _return;
	/// <summary>
	/// Semaphores are created on first use per account id and never removed; Checkout and Refresh
	/// share them.
	/// </summary>
	readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

	public ScreenPlanBilling(IConfiguration configuration, IHttpClientFactory clients, ScreenPlanStore plans)
	{
		this.clients = clients;
		this.plans = plans;
		// Missing settings become empty strings, so they fail the Configured checks instead of
		// throwing here.
		_secret = configuration["LANSAZA_STRIPE_SECRET_KEY"]?.Trim() ?? "";
		_price = configuration["LANSAZA_STRIPE_SCREEN_PRICE"]?.Trim() ?? "";
		_webhook = configuration["LANSAZA_STRIPE_WEBHOOK_SECRET"]?.Trim() ?? "";
		_return = configuration["LANSAZA_PLAN_RETURN_URL"]?.Trim() ?? "";
	}

	/// <summary>
	/// For example, a return URL with a #fragment, user info or an http scheme makes this false, as
	/// does a price id that does not start with price_.
	/// </summary>
	internal bool Configured => plans.Enabled && !plans.Preview
		&& Regex.IsMatch(_secret, "^(sk|rk)_(test|live)_[A-Za-z0-9]+$")
		&& Regex.IsMatch(_price, "^price_[A-Za-z0-9]+$")
		&& _webhook.StartsWith("whsec_", StringComparison.Ordinal)
		&& Uri.TryCreate(_return, UriKind.Absolute, out var returnUrl)
		&& returnUrl.Scheme == "https" && string.IsNullOrEmpty(returnUrl.UserInfo) && string.IsNullOrEmpty(returnUrl.Fragment);

	/// <summary>
	/// Returns the hosted checkout URL after making sure the price matches, a customer exists and
	/// no live subscription does.
	/// </summary>
	internal async Task<string> Checkout(string accountId, int quantity, CancellationToken cancellation)
	{
		var gate = _locks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
		await gate.WaitAsync(cancellation);
		try
		{
			var account = plans.Get(accountId);
			// Checking the price first means a mismatch throws 503 before any customer is created.
			await VerifyPrice(cancellation);
			if (account.Customer is null)
			{
				// The idempotency key is built from the account id, so a retried call gets the
				// same customer back instead of a duplicate.
				var customer = await Stripe("customers", new()
				{
					["metadata[lansaza_account_id]"] = account.Id,
				}, "lansaza-customer-" + account.Id, cancellation);
				var id = String(customer, "id");
				if (!IsCustomerId(id)) throw new InvalidOperationException("Stripe did not return a customer.");
				account = plans.Update(account.Id, current => current with { Customer = id });
			}
			// A true result means some subscription for this account is neither canceled nor
			// incomplete_expired, so quantity changes must go through the portal.
			if (await RefreshLocked(account, cancellation))
				throw new ScreenPlanException(409, "Use Manage subscription to change your paid screen count.");
			var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
			var pending = account.PendingCheckout;
			// Example: an open pending checkout for 3 screens with 20 minutes left gives 409 for a
			// request of 5. A request of 3 reuses its Key and therefore repeats the same
			// idempotency key.
			if (pending is not null && pending.ExpiresAt > now && pending.Quantity != quantity)
				throw new ScreenPlanException(409, "An earlier checkout is open. Finish it or wait for it to expire before changing the quantity.");
			if (pending is null || pending.ExpiresAt <= now)
			{
				// The pending record expires one hour from now, and the session's expires_at is
				// set to the same value, so both lapse together.
				pending = new(Guid.NewGuid().ToString("N"), quantity, now + 3600);
				plans.Update(account.Id, current => current with { PendingCheckout = pending });
			}
			var result = await Stripe("checkout/sessions", new()
			{
				["mode"] = "subscription",
				["customer"] = account.Customer!,
				["client_reference_id"] = account.Id,
				["subscription_data[metadata][lansaza_account_id]"] = account.Id,
				["line_items[0][price]"] = _price,
				["line_items[0][quantity]"] = pending.Quantity.ToString(System.Globalization.CultureInfo.InvariantCulture),
				["expires_at"] = pending.ExpiresAt.ToString(System.Globalization.CultureInfo.InvariantCulture),
				["success_url"] = ReturnUrl("returned"),
				["cancel_url"] = ReturnUrl("cancelled"),
			}, "lansaza-checkout-" + pending.Key, cancellation);
			return HostedUrl(result, "checkout.stripe.com");
		}
		finally { gate.Release(); }
	}

	/// <summary>
	/// Runs without the account lock and sends no idempotency key, so each call creates a new
	/// portal session.
	/// </summary>
	internal async Task<string> Portal(ScreenPlanStore.Account account, CancellationToken cancellation)
	{
		if (!IsCustomerId(account.Customer))
			throw new ScreenPlanException(409, "Start a subscription before opening billing management.");
		var result = await Stripe("billing_portal/sessions", new()
		{
			["customer"] = account.Customer!,
			["return_url"] = ReturnUrl("returned"),
		}, null, cancellation);
		return HostedUrl(result, "billing.stripe.com");
	}

	internal async Task Refresh(string accountId, CancellationToken cancellation)
	{
		var gate = _locks.GetOrAdd(accountId, _ => new SemaphoreSlim(1, 1));
		await gate.WaitAsync(cancellation);
		try
		{
			var account = plans.Get(accountId);
			// Accounts that have no customer yet have no subscriptions to recount and are skipped.
			if (account?.Customer is not null) await RefreshLocked(account, cancellation);
		}
		finally { gate.Release(); }
	}

	/// <summary>
	/// Pages through every subscription of the customer, 100 per request, ignoring any whose
	/// customer or lansaza_account_id metadata does not match this account.
	/// </summary>
	async Task<bool> RefreshLocked(ScreenPlanStore.Account account, CancellationToken cancellation)
	{
		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		var paid = 0;
		long until = 0;
		var existing = false;
		var page = "";
		do
		{
			var result = await Stripe("subscriptions?customer=" + Uri.EscapeDataString(account.Customer!)
				+ "&status=all&limit=100" + page, null, null, cancellation);
			var data = result.GetProperty("data");
			foreach (var item in data.EnumerateArray())
			{
				if (String(item, "customer") != account.Customer
					|| !item.TryGetProperty("metadata", out var metadata)
					|| String(metadata, "lansaza_account_id") != account.Id) continue;
				var status = String(item, "status");
				existing |= status is not ("canceled" or "incomplete_expired");
				if (status != "active") continue;
				foreach (var line in item.GetProperty("items").GetProperty("data").EnumerateArray())
				{
					if (String(line.GetProperty("price"), "id") != _price) continue;
					// Quantities are clamped to 0..MaxPaidScreens, and only lines on the
					// configured price count.
					var quantity = Math.Clamp(line.GetProperty("quantity").GetInt32(), 0, ScreenPlanStore.MaxPaidScreens);
					var periodEnd = line.GetProperty("current_period_end").GetInt64();
					// Paid becomes the largest quantity among unexpired active lines, and until
					// becomes the latest period end among lines with that quantity. With now=10
					// and lines (2,100), (5,50), (5,80), the result is paid 5 and until 80.
					if (periodEnd <= now || quantity < paid) continue;
					if (quantity > paid) until = periodEnd;
					else until = Math.Max(until, periodEnd);
					paid = quantity;
				}
			}
			// The next page starts after the last id on this page, and the loop ends when has_more
			// is false or a page comes back empty.
			page = result.GetProperty("has_more").GetBoolean() && data.GetArrayLength() > 0
				? "&starting_after=" + Uri.EscapeDataString(String(data[data.GetArrayLength() - 1], "id")!)
				: "";
		} while (page.Length > 0);
		// A pending checkout is cleared once any existing subscription is seen; otherwise it is
		// kept.
		plans.Update(account.Id, current => current with
		{
			Paid = paid,
			PaidUntil = until,
			PendingCheckout = existing ? null : current.PendingCheckout,
		});
		return existing;
	}

	internal bool VerifyWebhook(string header, byte[] body)
	{
		// The timestamp must be plain digits within 300 seconds of now either way, and anything
		// else is rejected before hashing.
		var parts = header.Split(',');
		var timestamp = parts.FirstOrDefault(field => field.StartsWith("t=", StringComparison.Ordinal))?[2..];
		var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		if (!long.TryParse(timestamp, System.Globalization.NumberStyles.None,
			System.Globalization.CultureInfo.InvariantCulture, out var signedAt)
			|| signedAt < now - 300 || signedAt > now + 300) return false;
		var signed = System.Text.Encoding.UTF8.GetBytes(timestamp + ".");
		var signedBody = new byte[signed.Length + body.Length];
		signed.CopyTo(signedBody, 0);
		body.CopyTo(signedBody, signed.Length);
		// The HMAC-SHA256, keyed with the webhook secret, covers the bytes of "timestamp."
		// followed by the raw body, so the body must be passed exactly as received.
		var expected = System.Security.Cryptography.HMACSHA256.HashData(
			System.Text.Encoding.UTF8.GetBytes(_webhook), signedBody);
		foreach (var item in parts)
		{
			// 67 characters is "v1=" plus 64 hex digits, the length of a 32-byte digest; any v1
			// entry may match, and bad hex is skipped.
			if (item.Length != 67 || !item.StartsWith("v1=", StringComparison.Ordinal)) continue;
			try
			{
				if (System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
					expected, Convert.FromHexString(item[3..]))) return true;
			}
			catch (FormatException) { }
		}
		return false;
	}

	internal async Task HandleWebhook(JsonElement notification, CancellationToken cancellation)
	{
		// Events whose livemode differs from whether the secret key contains _live_ are ignored.
		if (!notification.TryGetProperty("livemode", out var live) || live.GetBoolean() != _secret.Contains("_live_", StringComparison.Ordinal))
			return;
		var type = String(notification, "type");
		if (type is not ("checkout.session.completed" or "checkout.session.async_payment_succeeded"
			or "customer.subscription.created" or "customer.subscription.updated"
			or "customer.subscription.deleted" or "invoice.paid" or "invoice.payment_failed")) return;
		// The event's content is used only to find the customer; the account is then fully
		// recounted through Refresh under its lock.
		var data = notification.GetProperty("data").GetProperty("object");
		var customer = String(data, "customer");
		if (!IsCustomerId(customer)) return;
		var account = plans.GetByCustomer(customer!);
		if (account is not null) await Refresh(account.Id, cancellation);
	}

	async Task VerifyPrice(CancellationToken cancellation)
	{
		var result = await Stripe("prices/" + _price, null, null, cancellation);
		var recurring = result.GetProperty("recurring");
		// Any mismatch in activity, currency, unit amount, monthly single-interval billing or
		// licensed usage throws 503.
		if (!result.GetProperty("active").GetBoolean()
			|| String(result, "currency") != "usd"
			|| result.GetProperty("unit_amount").GetInt32() != ScreenPlanStore.ExtraScreenPrice
			|| String(recurring, "interval") != "month"
			|| recurring.GetProperty("interval_count").GetInt32() != 1
			|| String(recurring, "usage_type") != "licensed")
			throw new ScreenPlanException(503, "The paid screen price does not match the published plan.");
	}

	/// <summary>
	/// GET when values is null, otherwise a form-encoded POST. The route is relative, so the named
	/// client must supply the base address.
	/// </summary>
	async Task<JsonElement> Stripe(string route, Dictionary<string, string>? values,
		string? idempotency, CancellationToken cancellation)
	{
		using var request = new HttpRequestMessage(values is null ? HttpMethod.Get : HttpMethod.Post, route);
		request.Headers.Authorization = new("Bearer", _secret);
		request.Headers.Add("Stripe-Version", Version);
		if (idempotency is not null) request.Headers.Add("Idempotency-Key", idempotency);
		if (values is not null) request.Content = new FormUrlEncodedContent(values);
		using var client = clients.CreateClient(ClientName);
		using var response = await client.SendAsync(request, cancellation);
		// A non-success status throws here, so callers never parse error bodies.
		response.EnsureSuccessStatusCode();
		await using var body = await response.Content.ReadAsStreamAsync(cancellation);
		using var document = await JsonDocument.ParseAsync(body, cancellationToken: cancellation);
		// Cloned because the JsonDocument is disposed when this method returns.
		return document.RootElement.Clone();
	}

	/// <summary>
	/// Appends plan=state to the configured return URL, for example plan=returned or
	/// plan=cancelled.
	/// </summary>
	string ReturnUrl(string state) =>
		Microsoft.AspNetCore.WebUtilities.QueryHelpers.AddQueryString(_return, "plan", state);

	static bool IsCustomerId(string? value) => value is not null && Regex.IsMatch(value, "^cus_[A-Za-z0-9]+$");

	/// <summary>
	/// Returns null unless the element is an object whose named property is a JSON string.
	/// </summary>
	static string? String(JsonElement element, string name) =>
		element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString() : null;

	static string HostedUrl(JsonElement result, string host)
	{
		var value = String(result, "url");
		// The host must match exactly, so subdomains and other hosts are rejected along with
		// non-https URLs and URLs carrying user info.
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https"
			|| uri.Host != host || !string.IsNullOrEmpty(uri.UserInfo))
			throw new InvalidOperationException("Stripe did not return an approved payment URL.");
		return value!;
	}
}

/// <summary>
/// Status holds the HTTP status code that callers are meant to return with the message.
/// </summary>
internal sealed class ScreenPlanException(int status, string message) : Exception(message)
{
	internal int Status { get; } = status;
}
