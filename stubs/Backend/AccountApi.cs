// Stand-in for the launcher's backend: sign-in, account, library and billing. Billing answers
// unpaid: checkout links to a page on this machine that says no payment is possible here.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using static FenneRen.Backend.Envelope;

namespace FenneRen.Backend;

static class AccountApi
{
    private static readonly string[] CancelReasons = ["too_expensive", "want_more_games", "bug_or_issue", "other"];

    public static void Map(WebApplication app, Store store)
    {
        Route(app, store, "POST", "/api/auth/send_code", call =>
        {
            var email = Email(call);
            if (store.FindAccount(email) is not null)
                throw new Refusal(409, "This email is already registered. Please sign in.");
            return new { dev_code = store.NewCode(email, "register") };
        });
        Route(app, store, "POST", "/api/auth/register", call =>
        {
            var email = Email(call);
            if (store.FindAccount(email) is not null)
                throw new Refusal(409, "This email is already registered. Please sign in.");
            var password = Password(call, "password");
            store.UseCode(email, "register", call.Str("code"));
            store.Accounts.Add(new Account
            {
                Id = store.NextId(), Email = email, PasswordHash = Store.HashPassword(password),
                NotifyGameUpdates = call.Bool("notify_game_updates") ? 1 : 0,
                TimeZone = call.Str("time_zone"), AcquisitionSource = call.Str("acquisition_source"),
            });
            return new { };
        });
        Route(app, store, "POST", "/api/auth/send_reset", call =>
        {
            var email = Email(call);
            if (store.FindAccount(email) is null)
                throw new Refusal(404, "No account uses this email.");
            return new { dev_code = store.NewCode(email, "reset") };
        });
        Route(app, store, "POST", "/api/auth/reset_password", call =>
        {
            var account = store.FindAccount(Email(call)) ?? throw new Refusal(404, "No account uses this email.");
            var password = Password(call, "password");
            store.UseCode(account.Email, "reset", call.Str("code"));
            account.PasswordHash = Store.HashPassword(password);
            store.EndSessions(account);
            return new { };
        });
        Route(app, store, "POST", "/api/launcher/login", call =>
        {
            var account = store.FindAccount(call.Str("email"));
            if (account is null || !Store.CheckPassword(account, call.Raw("password")))
                throw new Refusal(401, "Incorrect email or password.");
            if (call.Str("hwid").Length == 0)
                throw new Refusal(400, "hwid required");
            if (call.Str("timezone_id") is { Length: > 0 } zone)
                account.TimeZone = zone;
            var session = store.NewSession(account, call.Str("hwid"), call.Str("device_name"));
            return new { session_token = session.Token, expires_at = Store.Time(session.ExpiresAt), user = new { id = account.Id, email = account.Email } };
        });
        Route(app, store, "POST", "/api/launcher/heartbeat", call =>
        {
            var session = call.Auth();
            var account = session.Account;
            if (call.Str("timezone_id") is { Length: > 0 } zone)
                account.TimeZone = zone;
            var language = call.Get("language_metadata");
            if (language.ValueKind == JsonValueKind.Object)
            {
                account.NativeLanguage = language.TryGetProperty("native_language", out var native) ? native.ToString() : "";
                account.SelectedLanguage = language.TryGetProperty("selected_language", out var selected) ? selected.ToString() : "";
            }
            if (call.Bool("renew_session"))
            {
                // The old token stays good for two minutes, for calls already under way with it.
                var renewed = store.NewSession(account, session.Hwid, session.Device);
                session.ExpiresAt = Store.Now.AddMinutes(2) < session.ExpiresAt ? Store.Now.AddMinutes(2) : session.ExpiresAt;
                session = renewed;
            }
            return new { session_token = session.Token, expires_at = Store.Time(session.ExpiresAt), language_metadata_saved = language.ValueKind == JsonValueKind.Object };
        });
        Route(app, store, "GET", "/api/launcher/library", call => Library(store, call.Auth().Account));
        Route(app, store, "PUT", "/api/launcher/account/notifications", call =>
        {
            var account = call.Auth().Account;
            account.NotifyGameUpdates = call.Bool("notify_game_updates") ? 1 : 0;
            account.NotifyNewGames = call.Bool("notify_new_games") ? 1 : 0;
            account.NotifyWeeklyFreeGames = call.Bool("notify_weekly_free_games") ? 1 : 0;
            account.NotifyProductUpdates = call.Bool("notify_product_updates") ? 1 : 0;
            return new { };
        });
        Route(app, store, "POST", "/api/launcher/account/change_password", call =>
        {
            var session = call.Auth();
            if (!Store.CheckPassword(session.Account, call.Raw("old_password")))
                throw new Refusal(400, "The current password is incorrect.");
            session.Account.PasswordHash = Store.HashPassword(Password(call, "new_password"));
            store.EndSessions(session.Account, keep: session);
            return new { };
        });
        Route(app, store, "POST", "/api/launcher/membership/checkout", call =>
        {
            var account = call.Auth().Account;
            var tier = call.Str("tier");
            if (tier is not ("pro" or "lifetime"))
                throw new Refusal(400, "Unknown membership tier.");
            if (Store.IsPro(account))
                return Checkout(account, "", alreadyActive: true, reused: false);
            var offer = call.Str("offer");
            var reused = account.LatestOrder is { } open && open.Tier == tier && open.Offer == offer && open.ExpiresAt > Store.Now;
            if (!reused)
                account.LatestOrder = new Order
                {
                    No = "SO" + Store.Now.ToUnixTimeSeconds() + store.NextId(), Tier = tier, Offer = offer,
                    RequestId = Guid.NewGuid().ToString("N"), ExpiresAt = Store.Now.AddMinutes(30),
                };
            return Checkout(account, call.Origin + "/checkout/" + account.LatestOrder!.No, alreadyActive: false, reused);
        });
        Route(app, store, "POST", "/api/launcher/membership/cancel", call =>
        {
            var account = call.Auth().Account;
            if (!CancelReasons.Contains(call.Str("reason_code")))
                throw new Refusal(400, "Please choose a reason.");
            var subscription = account.Subscription;
            if (subscription is null || subscription.Id != call.Long("subscription_id") || SubscriptionStatus(subscription) != "active")
                throw new Refusal(409, "There is no active subscription renewal to cancel.");
            subscription.Status = "cancel_at_period_end";
            subscription.CancelRequestedAt = Store.Now;
            subscription.CancelReason = (call.Str("reason_code") + " " + call.Str("reason_text")).Trim();
            return new { };
        });
        app.MapGet("/checkout/{no}", (string no) =>
        {
            Order? order;
            lock (store.Gate)
                if ((order = store.Accounts.Select(a => a.LatestOrder).FirstOrDefault(o => o?.No == no)) is null)
                    return Results.NotFound();
            return Results.Content($"""
                <!doctype html><meta charset="utf-8"><title>No payment here</title>
                <h1>No payment is possible here</h1>
                <p>Checkout {System.Net.WebUtility.HtmlEncode(no)} ({order.Tier}{(order.Offer.Length > 0 ? ", " + System.Net.WebUtility.HtmlEncode(order.Offer) : "")}) was opened on the launcher's backend stand-in on this
                machine. Nothing is charged here, and the account stays unpaid.</p>
                """, "text/html; charset=utf-8");
        });
        // TEST-ONLY: sets an account's plan. Only a test's own call uses it; no setting, start option
        // or date does. Body: {"plan_code":"pro"|"ultra"|"free","source_type":"subscription"|"lifetime"|"trial","days":30}.
        Route(app, store, "POST", "/__test/accounts/{email}/plan", call =>
        {
            var account = store.FindAccount((string)call.Http.Request.RouteValues["email"]!) ?? throw new Refusal(404, "No such account.");
            var plan = call.Str("plan_code") is { Length: > 0 } code ? code : "pro";
            var source = call.Str("source_type") is { Length: > 0 } kind ? kind : "subscription";
            var days = call.Long("days") > 0 ? call.Long("days") : 30;
            account.PlanCode = plan;
            account.SourceType = plan == "free" ? "" : source;
            account.PeriodEnd = plan == "free" || source == "lifetime" ? null : Store.Now.AddDays(days);
            account.Subscription = plan != "free" && source == "subscription"
                ? new Subscription { Id = store.NextId(), No = "SUB" + store.NextId(), Start = Store.Now, End = account.PeriodEnd!.Value }
                : null;
            return new { plan_code = account.PlanCode, current_period_end = Store.Time(account.PeriodEnd) };
        });
    }

    private static string Email(Call call)
    {
        var email = call.Str("email");
        return Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? email : throw new Refusal(400, "Please enter a valid email address.");
    }

    private static string Password(Call call, string name)
    {
        var password = call.Raw(name);
        return password.Length >= 6 ? password : throw new Refusal(400, "Password must be at least 6 characters.");
    }

    private static string SubscriptionStatus(Subscription subscription)
        => subscription.End > Store.Now ? subscription.Status
            : subscription.Status == "cancel_at_period_end" ? "cancelled" : "expired";

    private static object Checkout(Account account, string redirectUrl, bool alreadyActive, bool reused) => new
    {
        already_active = alreadyActive,
        subscription_id = account.Subscription?.Id ?? 0,
        subscription_request_id = alreadyActive ? "" : account.LatestOrder!.RequestId,
        unit_price = 0,
        redirect_url = redirectUrl,
        out_trade_no = alreadyActive ? "" : account.LatestOrder!.No,
        plan_code = Store.IsPro(account) ? account.PlanCode : "free",
        current_period_end = Store.Time(account.PeriodEnd),
        source_type = account.SourceType,
        is_trial = account.SourceType == "trial",
        reused,
        recovery = false,
    };

    /// <summary>The library reply (LauncherLibraryData): catalogue games with this account's access.</summary>
    private static object Library(Store store, Account account)
    {
        var pro = Store.IsPro(account);
        var subscription = account.Subscription;
        var status = subscription is null ? "none" : SubscriptionStatus(subscription);
        var order = account.LatestOrder;
        var orderOpen = order is not null && order.ExpiresAt > Store.Now;
        var games = new JsonArray();
        foreach (var game in store.Games)
        {
            var item = game!.DeepClone().AsObject();
            item.Remove("package_entry");
            item["owned"] = pro ? 1 : 0;
            item["access_source"] = pro ? "membership" : "";
            item["entitlement_expires_at"] = pro ? Store.Time(account.PeriodEnd) : "";
            item["is_weekly_free"] = 0;
            item["is_new_release_free"] = 0;
            item["new_release_free_until"] = "";
            games.Add(item);
        }
        return new
        {
            user_id = account.Id,
            account = new
            {
                notify_game_updates = account.NotifyGameUpdates, notify_new_games = account.NotifyNewGames,
                notify_weekly_free_games = account.NotifyWeeklyFreeGames, notify_product_updates = account.NotifyProductUpdates,
            },
            membership = new
            {
                plan_code = pro ? account.PlanCode : "free", name = pro ? (account.PlanCode == "ultra" ? "Ultra" : "Pro") : "Free",
                credits_total = 0, credits_used = 0, credits_remaining = 0, tts_quota = 0, tts_enabled = false,
                current_period_end = pro ? Store.Time(account.PeriodEnd) : "", source_type = pro ? account.SourceType : "",
                is_trial = pro && account.SourceType == "trial",
            },
            subscription = new
            {
                id = subscription?.Id ?? 0, status, subscription_no = subscription?.No ?? "",
                current_period_start = Store.Time(subscription?.Start), current_period_end = Store.Time(subscription?.End),
                next_billing_at = status == "active" ? Store.Time(subscription!.End) : "",
                cancel_requested_at = Store.Time(subscription?.CancelRequestedAt), cancelled_at = status == "cancelled" ? Store.Time(subscription!.End) : "",
            },
            billing = new
            {
                status, next_billing_at = status == "active" ? Store.Time(subscription!.End) : "",
                current_period_end = Store.Time(subscription?.End), cancel_requested_at = Store.Time(subscription?.CancelRequestedAt),
                cancelled_at = status == "cancelled" ? Store.Time(subscription!.End) : "",
                latest_order_status = order is null ? "" : orderOpen ? "pending" : "expired", latest_order_no = order?.No ?? "",
                latest_order_checkout_expires_at = Store.Time(order?.ExpiresAt), latest_order_reusable = orderOpen,
                last_payment = (object?)null,
            },
            free_game = (object?)null,
            games,
            subscription_offer = new { recurring_price = 0, discord_trial_available = false, lifetime_price = 0 },
        };
    }
}
