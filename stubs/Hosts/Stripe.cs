// Stand-in for Stripe's billing API (api.stripe.com/v1), serving the requests Garmerio's StripeService
// makes through Stripe.net: customers, a customer's cards (sources), charges and refunds, kept in
// memory. It is not a billing service: every charge is declined unless Billing.Paid is set.
using System.Text.Json.Nodes;

namespace Hosts
{
    /// <summary>
    /// Whether charges succeed. Only code in the same process (a test's own call) can set it: no
    /// request or setting does.
    /// </summary>
    public static class Billing
    {
        public static bool Paid;
    }

    public static class StripeHost
    {
        static readonly object gate = new object();
        static readonly Dictionary<string, JsonObject> customers = new();
        static readonly Dictionary<string, JsonObject> cards = new();
        static readonly Dictionary<string, JsonObject> charges = new();

        /// <summary>The card's holder and address fields a request may set.</summary>
        static readonly string[] CardFields = { "name", "address_line1", "address_line2", "address_city", "address_state", "address_zip", "address_country" };

        public static void Map(WebApplication app)
        {
            var v1 = app.MapGroup("/v1").AddEndpointFilter(async (context, next) =>
            {
                string auth = context.HttpContext.Request.Headers.Authorization;
                // Only the form of the header is checked: any Bearer or Basic value longer than
                // the scheme name passes here, whereas Stripe rejects a key it does not recognise
                // with 401.
                if (auth == null || !(auth.StartsWith("Bearer ") || auth.StartsWith("Basic ")) || auth.Length <= 7)
                {
                    return Error(401, "invalid_request_error", null, "You did not provide an API key.");
                }

                return await next(context);
            });

            v1.MapGet("/customers", (HttpRequest req) =>
            {
                string email = req.Query["email"];
                lock (gate)
                {
                    // Items come in the dictionary's order, not newest first as Stripe returns its
                    // lists.
                    return List(customers.Values.Where(c => email == null || (string)c["email"] == email), "/v1/customers", req);
                }
            });
            v1.MapPost("/customers", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                var customer = new JsonObject
                {
                    ["id"] = NewId("cus"),
                    ["object"] = "customer",
                    ["created"] = Now(),
                    ["livemode"] = false,
                    ["email"] = form["email"].FirstOrDefault(),
                    ["description"] = form["description"].FirstOrDefault(),
                    ["name"] = form["name"].FirstOrDefault(),
                    ["metadata"] = Metadata(form)
                };
                lock (gate)
                {
                    customers[(string)customer["id"]] = customer;
                }

                return Results.Json(customer.DeepClone());
            });

            v1.MapGet("/customers/{id}/sources", (string id, HttpRequest req) =>
            {
                lock (gate)
                {
                    return customers.ContainsKey(id)
                        ? List(cards.Values.Where(c => (string)c["customer"] == id), $"/v1/customers/{id}/sources", req)
                        : Missing("customer", id);
                }
            });
            v1.MapPost("/customers/{id}/sources", async (string id, HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                string number = form["source[number]"].ToString();
                if (string.IsNullOrEmpty(number) || number.Length < 12 || !number.All(char.IsDigit))
                {
                    return Error(402, "card_error", "invalid_number", "Your card number is incorrect.", "number");
                }

                if (!long.TryParse(form["source[exp_month]"], out long month) || month < 1 || month > 12)
                {
                    return Error(402, "card_error", "invalid_expiry_month", "Your card's expiration month is invalid.", "exp_month");
                }

                if (!long.TryParse(form["source[exp_year]"], out long year) || year < DateTime.UtcNow.Year)
                {
                    return Error(402, "card_error", "invalid_expiry_year", "Your card's expiration year is invalid.", "exp_year");
                }

                // cvc_check is "pass" whenever a cvc field is sent, whatever its value, and
                // funding and country are fixed. Stripe instead reports the result of its own
                // check and the card's real funding and country.
                var card = new JsonObject
                {
                    ["id"] = NewId("card"),
                    ["object"] = "card",
                    ["customer"] = id,
                    ["brand"] = number[0] == '4' ? "Visa"
                        : number[0] == '5' ? "MasterCard"
                        : number.StartsWith("34") || number.StartsWith("37") ? "American Express"
                        : "Unknown",
                    ["last4"] = number[^4..],
                    ["exp_month"] = month,
                    ["exp_year"] = year,
                    ["funding"] = "credit",
                    ["country"] = "US",
                    ["cvc_check"] = form.ContainsKey("source[cvc]") ? "pass" : null,
                    ["metadata"] = new JsonObject()
                };
                foreach (string field in CardFields)
                {
                    card[field] = form[$"source[{field}]"].FirstOrDefault();
                }

                lock (gate)
                {
                    if (!customers.ContainsKey(id))
                    {
                        return Missing("customer", id);
                    }

                    cards[(string)card["id"]] = card;
                }
                return Results.Json(card.DeepClone());
            });
            v1.MapGet("/customers/{id}/sources/{card}", (string id, string card) => Find(cards, card, "source", c => (string)c["customer"] == id));
            v1.MapPost("/customers/{id}/sources/{cardId}", async (string id, string cardId, HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                lock (gate)
                {
                    if (!cards.TryGetValue(cardId, out var card) || (string)card["customer"] != id)
                    {
                        return Missing("source", cardId);
                    }

                    foreach (string field in CardFields)
                    {
                        if (form.ContainsKey(field))
                        {
                            card[field] = form[field].ToString();
                        }
                    }

                    foreach (string field in new[] { "exp_month", "exp_year" })
                    {
                        if (long.TryParse(form[field], out long value))
                        {
                            card[field] = value;
                        }
                    }

                    return Results.Json(card.DeepClone());
                }
            });
            v1.MapDelete("/customers/{id}/sources/{cardId}", (string id, string cardId) =>
            {
                lock (gate)
                {
                    if (!cards.TryGetValue(cardId, out var card) || (string)card["customer"] != id)
                    {
                        return Missing("source", cardId);
                    }

                    cards.Remove(cardId);
                    return Results.Json(new JsonObject { ["id"] = cardId, ["object"] = "card", ["deleted"] = true });
                }
            });

            v1.MapPost("/charges", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                string customerId = form["customer"], sourceId = form["source"];
                // The 50 minimum applies to every currency here, while Stripe's minimum charge
                // amount differs by currency.
                if (!long.TryParse(form["amount"], out long amount) || amount < 50)
                {
                    return Error(400, "invalid_request_error", "amount_too_small", "Amount must be at least 50 cents.", "amount");
                }

                if (string.IsNullOrEmpty(form["currency"]))
                {
                    return Error(400, "invalid_request_error", "parameter_missing", "Missing required param: currency.", "currency");
                }

                JsonObject card;
                lock (gate)
                {
                    if (customerId != null && !customers.ContainsKey(customerId))
                    {
                        return Missing("customer", customerId);
                    }

                    if (sourceId == null && customerId != null)
                    {
                        // With no source given, the customer's first stored card is charged,
                        // whereas Stripe charges the customer's default source.
                        sourceId = (string)cards.Values.FirstOrDefault(c => (string)c["customer"] == customerId)?["id"];
                    }

                    if (sourceId == null || !cards.TryGetValue(sourceId, out card) || (customerId != null && (string)card["customer"] != customerId))
                    {
                        return Missing("source", sourceId);
                    }
                }
                if (!Billing.Paid)
                {
                    return Error(402, "card_error", "card_declined", "Your card was declined.");
                }

                var charge = new JsonObject
                {
                    ["id"] = NewId("ch"),
                    ["object"] = "charge",
                    ["created"] = Now(),
                    ["livemode"] = false,
                    ["amount"] = amount,
                    ["amount_captured"] = amount,
                    ["amount_refunded"] = 0L,
                    ["currency"] = form["currency"].ToString().ToLowerInvariant(),
                    ["customer"] = customerId,
                    ["description"] = form["description"].FirstOrDefault(),
                    ["statement_descriptor"] = form["statement_descriptor"].FirstOrDefault(),
                    ["metadata"] = Metadata(form),
                    ["paid"] = true,
                    ["captured"] = true,
                    ["refunded"] = false,
                    ["status"] = "succeeded",
                    ["payment_method"] = sourceId,
                    ["source"] = card.DeepClone(),
                    ["payment_method_details"] = new JsonObject
                    {
                        ["type"] = "card",
                        ["card"] = new JsonObject
                        {
                            ["brand"] = ((string)card["brand"]).ToLowerInvariant().Replace(" ", "_"),
                            ["last4"] = card["last4"].DeepClone(),
                            ["exp_month"] = card["exp_month"].DeepClone(),
                            ["exp_year"] = card["exp_year"].DeepClone(),
                            ["funding"] = "credit",
                            ["country"] = "US"
                        }
                    }
                };
                lock (gate)
                {
                    charges[(string)charge["id"]] = charge;
                }

                return Results.Json(charge.DeepClone());
            });
            v1.MapGet("/charges", (HttpRequest req) =>
            {
                string customer = req.Query["customer"];
                lock (gate)
                {
                    return List(charges.Values.Where(c => customer == null || (string)c["customer"] == customer), "/v1/charges", req);
                }
            });
            v1.MapGet("/charges/{id}", (string id) => Find(charges, id, "charge"));

            v1.MapPost("/refunds", async (HttpRequest req) =>
            {
                var form = await req.ReadFormAsync();
                string chargeId = form["charge"];
                lock (gate)
                {
                    if (chargeId == null || !charges.TryGetValue(chargeId, out var charge))
                    {
                        return Missing("charge", chargeId);
                    }

                    long left = (long)charge["amount"] - (long)charge["amount_refunded"];
                    long amount = long.TryParse(form["amount"], out long asked) ? asked : left;
                    if (amount <= 0 || amount > left)
                    {
                        return Error(400, "invalid_request_error", "amount_too_large",
                            $"Refund amount ({amount}) is greater than unrefunded amount on charge ({left})", "amount");
                    }

                    charge["amount_refunded"] = (long)charge["amount_refunded"] + amount;
                    charge["refunded"] = amount == left;
                    return Results.Json(new JsonObject
                    {
                        ["id"] = NewId("re"),
                        ["object"] = "refund",
                        ["created"] = Now(),
                        ["amount"] = amount,
                        ["charge"] = chargeId,
                        ["currency"] = charge["currency"].DeepClone(),
                        ["reason"] = form["reason"].FirstOrDefault(),
                        ["status"] = "succeeded",
                        ["metadata"] = Metadata(form)
                    });
                }
            });
        }

        static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N")[..24];

        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        /// <summary>The form's metadata[key] fields.</summary>
        static JsonObject Metadata(IFormCollection form)
        {
            var metadata = new JsonObject();
            foreach (var field in form.Where(f => f.Key.StartsWith("metadata[") && f.Key.EndsWith("]")))
            {
                metadata[field.Key[9..^1]] = field.Value.ToString();
            }

            return metadata;
        }

        static IResult List(IEnumerable<JsonObject> items, string url, HttpRequest req)
        {
            // starting_after and ending_before are ignored, so each call returns the first page
            // even when has_more is true. Stripe continues from the object it is given.
            int limit = int.TryParse(req.Query["limit"], out int l) ? l : 10;
            if (limit < 1 || limit > 100)
            {
                return Error(400, "invalid_request_error", "parameter_invalid_integer", "This value must be between 1 and 100.", "limit");
            }

            var all = items.ToList();
            return Results.Json(new JsonObject
            {
                ["object"] = "list",
                ["url"] = url,
                ["has_more"] = all.Count > limit,
                ["data"] = new JsonArray(all.Take(limit).Select(i => i.DeepClone()).ToArray())
            });
        }

        static IResult Find(Dictionary<string, JsonObject> store, string id, string kind, Func<JsonObject, bool> belongs = null)
        {
            lock (gate)
            {
                return store.TryGetValue(id, out var item) && (belongs == null || belongs(item)) ? Results.Json(item.DeepClone()) : Missing(kind, id);
            }
        }

        static IResult Missing(string kind, string id) =>
            Error(404, "invalid_request_error", "resource_missing", $"No such {kind}: '{id}'", "id");

        static IResult Error(int status, string type, string code, string message, string param = null)
        {
            var error = new JsonObject { ["type"] = type, ["message"] = message };
            if (code != null)
            {
                error["code"] = code;
            }

            if (param != null)
            {
                error["param"] = param;
            }

            return Results.Json(new JsonObject { ["error"] = error }, statusCode: status);
        }
    }
}
