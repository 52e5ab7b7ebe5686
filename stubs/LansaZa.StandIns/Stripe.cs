// Stands for Stripe's API as an account with one monthly screen price, where nothing is ever paid.
namespace LansaZa.StandIns;

public sealed class Stripe(string? secret, string? price) : StandIn
{
    readonly object _gate = new();
    readonly HashSet<string> _customers = [];
    readonly Dictionary<string, object> _replies = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var uri = request.RequestUri!;
        if (uri.Host != "api.stripe.com" || !uri.AbsolutePath.StartsWith("/v1/", StringComparison.Ordinal))
            return Json(404, Error("Unrecognized request URL."));
        if (string.IsNullOrEmpty(secret) || request.Headers.Authorization is not { Scheme: "Bearer" } auth || auth.Parameter != secret)
            return Json(401, Error("Invalid API Key provided."));
        var form = await Form(request, cancellation);
        string F(string name) => form.GetValueOrDefault(name, "");
        var key = request.Headers.TryGetValues("Idempotency-Key", out var keys) ? keys.First() : null;
        lock (_gate)
        {
            // A repeated idempotency key gets the first answer again.
            if (key is not null && _replies.TryGetValue(key, out var earlier)) return Json(200, earlier);
            var id = Token("");
            // Checkout and portal sessions answer only for customers created through this stub;
            // Stripe itself also allows a checkout session without a customer.
            object? answer = (request.Method.Method, uri.AbsolutePath[3..]) switch
            {
                ("GET", var path) when path == "/prices/" + price => new
                {
                    id = price, @object = "price", active = true, currency = "usd", unit_amount = 199, type = "recurring",
                    recurring = new { interval = "month", interval_count = 1, usage_type = "licensed" }
                },
                ("POST", "/customers") => new { id = Customer("cus_" + id), @object = "customer", metadata = new { lansaza_account_id = F("metadata[lansaza_account_id]") } },
                // No subscription is ever created here, so every list is empty.
                ("GET", "/subscriptions") => new { @object = "list", data = Array.Empty<object>(), has_more = false, url = "/v1/subscriptions" },
                ("POST", "/checkout/sessions") when _customers.Contains(F("customer")) && F("line_items[0][price]") == price && F("mode") == "subscription" => new
                {
                    id = "cs_test_" + id, @object = "checkout.session", customer = F("customer"), mode = "subscription", status = "open", payment_status = "unpaid",
                    url = "https://checkout.stripe.com/c/pay/cs_test_" + id
                },
                ("POST", "/billing_portal/sessions") when _customers.Contains(F("customer")) => new
                {
                    id = "bps_" + id, @object = "billing_portal.session", customer = F("customer"), url = "https://billing.stripe.com/p/session/test_" + id
                },
                _ => null
            };
            if (answer is null) return Json(request.Method == HttpMethod.Get ? 404 : 400, Error("No such resource, or a missing or invalid parameter."));
            // Only successful answers are kept, and a reused key gets them back whatever its new
            // parameters are; Stripe rejects a reused key sent with different parameters.
            if (key is not null) _replies[key] = answer;
            return Json(200, answer);
        }
    }

    string Customer(string id)
    {
        _customers.Add(id);
        return id;
    }

    static object Error(string message) => new { error = new { type = "invalid_request_error", message } };
}
