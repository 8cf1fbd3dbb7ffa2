// Stand-in for the game's HTTP server (post.php): answers each call the client makes, serves the
// definitions from definitions.json and keeps one player's state in memory and in a JSON file.
// Usage: GameServer [--port 5080] [--state <file>] [--chat-port 5090] [--action <json>]...
// Each --action (e.g. '{"action":"show_ratings_dialog"}') is kept in the state as pending, for the player.
using System.Globalization;
using System.Text.Json.Nodes;

int port = 5080;
int chatPort = 5090;
string statePath = Path.Combine(Path.GetTempPath(), "gameserver", "state.json");
var actions = new JsonArray();
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[++i]);
    else if (args[i] == "--state") statePath = args[++i];
    else if (args[i] == "--chat-port") chatPort = int.Parse(args[++i]);
    else if (args[i] == "--action") actions.Add(JsonNode.Parse(args[++i]));
}

var server = new GameServer($"http://127.0.0.1:{port}/", Path.Combine(AppContext.BaseDirectory, "definitions.json"), statePath, actions);
// The chat server stand-in (stubs/ChatServer) that the login names.
server.ChatServer = $"127.0.0.1:{chatPort}";
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls(server.BaseUrl);
// Exception reports travel in the query and saves in one form value, both can be long.
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestLineSize = 1000000);
builder.Services.Configure<Microsoft.AspNetCore.Http.Features.FormOptions>(o => o.ValueLengthLimit = int.MaxValue);
var app = builder.Build();
// GET carries the variables in the query; POST (saveuserdetails, verifypremium) carries them in an
// urlencoded or multipart form, with only "call" in the query.
// post.php is served under any path (a host such as http://127.0.0.1:5080/dev3/ turns on the
// client's admin tools); play_server answers with the address the call came to.
app.Map("/{**path}", async (HttpContext ctx) =>
{
    string path = ctx.Request.Path.Value;
    if (!path.EndsWith("/post.php")) return Results.NotFound();
    var vars = new Dictionary<string, string>();
    foreach (var q in ctx.Request.Query) vars[q.Key] = q.Value.ToString();
    if (ctx.Request.HasFormContentType)
        foreach (var f in await ctx.Request.ReadFormAsync()) vars[f.Key] = f.Value.ToString();
    string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}{path[..^"post.php".Length]}";
    return Results.Text(server.Handle(vars, baseUrl).ToJsonString(), "application/json");
});
Console.WriteLine($"Game server on {server.BaseUrl}post.php, state in {statePath}");
app.Run();

class Failure : Exception { public Failure(string message) : base(message) { } }

class GameServer
{
    // The client's own reset currency curve (UserObjectiveHandler), sent as adventure_data.
    const double GoldGrowthRate = 2, CurrencyGrowthRate = 1.25, FirstCurrency = 1024 * 160;
    static readonly HashSet<string> BaseVariables = new() { "call", "language_id", "user_id", "hash", "timestamp", "request_id", "mobile_client_version", "instance_id", "network_id", "details", "checksum", "data" };

    public readonly string BaseUrl;
    public string ChatServer;
    readonly string statePath;
    readonly JsonObject defs, newPlayer, state;
    readonly JsonArray referralRewards;
    readonly Random random = new();
    readonly object gate = new();

    public GameServer(string baseUrl, string definitionsPath, string statePath, JsonArray actions)
    {
        BaseUrl = baseUrl;
        this.statePath = statePath;
        var file = JsonNode.Parse(File.ReadAllText(definitionsPath)).AsObject();
        defs = file["definitions"].AsObject();
        newPlayer = file["new_player"].AsObject();
        referralRewards = file["referral_rewards"]?.AsArray() ?? new JsonArray();
        state = File.Exists(statePath) ? JsonNode.Parse(File.ReadAllText(statePath)).AsObject() : new JsonObject
        {
            ["user_id"] = 1, ["hash"] = Guid.NewGuid().ToString("N"), ["last_save"] = Now, ["chest_area"] = 0,
            ["completed_adventure_ids"] = new JsonArray(), ["reset_details"] = new JsonObject(), ["details"] = newPlayer.DeepClone(),
        };
        if (actions.Count > 0)
        {
            var pending = state["pending_actions"] as JsonArray ?? (JsonArray)(state["pending_actions"] = new JsonArray());
            foreach (var action in actions) pending.Add(action.DeepClone());
        }
    }

    JsonObject Details => state["details"].AsObject();
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    public JsonObject Handle(Dictionary<string, string> v, string baseUrl)
    {
        string call = v.GetValueOrDefault("call", "");
        lock (gate)
        {
            JsonObject reply;
            try
            {
                reply = Answer(call, v, baseUrl);
                reply["success"] = true;
                // Pending actions kept in the state go once, with the next reply that carries actions.
                if (reply["actions"] is JsonArray actions && state["pending_actions"] is JsonArray pending)
                {
                    foreach (var action in pending) actions.Add(action.DeepClone());
                    state.Remove("pending_actions");
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath)));
                File.WriteAllText(statePath, state.ToJsonString());
            }
            catch (Exception e)
            {
                reply = new JsonObject { ["success"] = false, ["failure_reason"] = e.Message };
            }
            // One line per call; a save shows the gold and area it leaves.
            string extra = call == "saveuserdetails" ? $"gold={Details["gold"]} area={Details["current_area"]}"
                : string.Join(" ", v.Where(p => !BaseVariables.Contains(p.Key)).Select(p => p.Key + "=" + p.Value)).ReplaceLineEndings(" ");
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {call} {(extra.Length > 100 ? extra[..100] + "…" : extra)} -> " + ((bool)reply["success"] ? "ok" : "failed: " + reply["failure_reason"]));
            return reply;
        }
    }

    JsonObject Answer(string call, Dictionary<string, string> v, string baseUrl)
    {
        var d = Details;
        switch (call)
        {
            case "getPlayServerForDefinitions":
                return new JsonObject { ["play_server"] = baseUrl };
            case "getDefinitions":
                return defs.DeepClone().AsObject();
            case "getuserdetailsfromplatformid":
                return new JsonObject
                {
                    ["user_id"] = Int(state, "user_id"), ["hash"] = (string)state["hash"], ["unlinked_user_id"] = Int(state, "user_id"),
                    ["play_server"] = baseUrl, ["support_url"] = "", ["is_new_account"] = Int(d, "is_new_game") == 1,
                    ["rate_url_ios"] = "", ["rate_url_android"] = "",
                    ["chat_server_list"] = new JsonArray(new JsonObject { ["id"] = 1, ["name"] = "Tavern", ["server_addess"] = ChatServer }),
                };
            case "initializemobilesession":
                d["instance_id"] = Int(d, "instance_id") + 1;
                return new JsonObject { ["instance_key"] = random.Next(1, int.MaxValue) };
            case "getuserdetails":
                return UserDetails();
            case "saveuserdetails":
            {
                // A boss kill's save expects the loot of the area it left: its loot_drops as silver chests,
                // in the form the loot sack reads, with the chest count the client then shows.
                var save = JsonNode.Parse(v["details"]).AsObject();
                int area = Int(save, "current_area"), drops = save.Remove("expect_boss_loot") ? BossDrops(area) : 0;
                Merge(save);
                var actions = new JsonArray();
                if (drops > 0)
                {
                    AddChests(1, drops);
                    var loot = new JsonArray(new JsonObject { ["add_chest"] = 1, ["count"] = drops });
                    actions.Add(new JsonObject { ["action"] = "award_boss_loot", ["loot"] = loot });
                    actions.Add(ChestCountAction(1));
                    History(17, new JsonObject { ["area_id"] = area, ["loot"] = loot.DeepClone() });
                }
                return new JsonObject { ["actions"] = actions };
            }
            case "getcampaigndetails":
                return CampaignDetails();
            case "setcurrentobjective":
            {
                int id = int.Parse(v["adventure_id"]);
                if (Def("adventure_defines", id) == null) throw new Failure("Unknown adventure " + id);
                d["current_adventure_id"] = id;
                d["current_area"] = 1;
                d["highest_area"] = 1;
                state["chest_area"] = 0;
                return new JsonObject { ["actions"] = new JsonArray() };
            }
            case "softreset":
                return SoftReset(v.GetValueOrDefault("abandon_objective") == "true");
            case "addnormalchest":
            {
                int gained = BossDrops(int.Parse(v["area_id"]));
                AddChests(1, gained);
                return new JsonObject
                {
                    ["chest_details"] = new JsonObject { ["normal_chests_gained"] = gained, ["rare_chests_gained"] = 0 },
                    ["actions"] = new JsonArray(ChestCountAction(1)),
                };
            }
            case "openGenericChest":
            {
                int type = int.Parse(v["chest_type_id"]), count = int.Parse(v.GetValueOrDefault("count", "1"));
                double gold = double.Parse(v.GetValueOrDefault("gold_per_second", "0"), CultureInfo.InvariantCulture);
                if (count < 1 || ChestCount(type) < count) throw new Failure("Not enough chests to open");
                AddChests(type, -count);
                return new JsonObject { ["loot_details"] = OpenChests(count, gold), ["chests_remaining"] = ChestCount(type), ["actions"] = new JsonArray(ChestCountAction(type)) };
            }
            case "buysoftcurrencychest":
            {
                int type = int.Parse(v["chest_type_id"]), count = int.Parse(v["count"]);
                var chestType = Def("chest_type_defines", type) ?? throw new Failure("Unknown chest type " + type);
                int cost = Int(chestType["details"]?["cost"], "soft_currency") * count;
                bool okay = cost > 0 && Spend(d, cost);
                if (okay) AddChests(type, count);
                return new JsonObject
                {
                    ["okay"] = okay, ["chest_count"] = ChestCount(type),
                    ["currency_remaining"] = Int(d, "red_rubies"), ["currency_spent"] = Int(d, "red_rubies_spent"),
                };
            }
            case "buyfamiliar":
            {
                int id = int.Parse(v["familiar_id"]);
                var familiar = Def("familiar_defines", id) ?? throw new Failure("Unknown familiar " + id);
                var owned = d["familiars"] as JsonArray ?? (JsonArray)(d["familiars"] = new JsonArray());
                var cost = familiar["cost"]?["soft_currency"];
                bool okay = cost != null && !owned.Any(f => Int(f, "familiar_id") == id) && Spend(d, Int(familiar["cost"], "soft_currency"));
                if (okay) owned.Add(new JsonObject { ["familiar_id"] = id });
                return new JsonObject { ["okay"] = okay, ["familiar_id"] = id, ["currency_remaining"] = Int(d, "red_rubies") };
            }
            case "purchaseresetupgrade":
            {
                int id = int.Parse(v["reset_upgrade_id"]);
                var upgrade = Def("reset_upgrade_defines", id) ?? throw new Failure("Unknown reset upgrade " + id);
                var currency = Currency(Int(upgrade, "reset_currency_id"));
                var levels = UpgradeLevels();
                int level = Int(levels, id.ToString()), max = Int(upgrade, "levels");
                double cost = UpgradeCost(upgrade, level);
                bool okay = (max <= 0 || level < max) && Num(currency, "current_amount") >= cost;
                if (okay)
                {
                    currency["current_amount"] = Num(currency, "current_amount") - cost;
                    currency["total_spent"] = Num(currency, "total_spent") + cost;
                    levels[id.ToString()] = level + 1;
                }
                return new JsonObject { ["okay"] = okay, ["reset_currency"] = Num(currency, "current_amount"), ["reset_currency_spent"] = Num(currency, "total_spent") };
            }
            case "resetresetupgrades":
            {
                // Refunds what the currency's upgrades cost, less the client's fee of 1% rounded up.
                int currencyId = int.Parse(v["reset_currency_id"]);
                var currency = Currency(currencyId);
                var levels = UpgradeLevels();
                double refund = 0;
                foreach (var upgrade in List("reset_upgrade_defines").Where(u => Int(u, "reset_currency_id") == currencyId))
                {
                    string key = Int(upgrade, "id").ToString();
                    for (int l = 0; l < Int(levels, key); l++) refund += UpgradeCost(upgrade, l);
                    levels.Remove(key);
                }
                currency["current_amount"] = Num(currency, "current_amount") + refund - Math.Ceiling(0.01 * refund);
                currency["total_spent"] = Math.Max(0, Num(currency, "total_spent") - refund);
                return new JsonObject { ["okay"] = true, ["reset_currency"] = Num(currency, "current_amount"), ["reset_currency_spent"] = Num(currency, "total_spent") };
            }
            case "convertresetcurrency":
            {
                // The converted currency's convert_data says how much of the target it is worth.
                var from = Currency(int.Parse(v["converted_currency_id"]));
                int targetId = int.Parse(v["target_currency_id"]);
                var rate = (from["convert_data"] as JsonArray)?.FirstOrDefault(c => Int(c, "currency_id") == targetId)
                    ?? throw new Failure("That currency can't be converted to currency " + targetId);
                var to = Currency(targetId);
                double amount = Num(rate, "amount");
                to["current_amount"] = Num(to, "current_amount") + amount;
                to["total_earned"] = Num(to, "total_earned") + amount;
                from["total_spent"] = Num(from, "total_spent") + Num(from, "current_amount");
                from["current_amount"] = 0;
                return new JsonObject { ["okay"] = true, ["reset_currency"] = Num(to, "current_amount") };
            }
            case "useServerBuff":
            {
                var buff = (d["buffs"] as JsonArray)?.FirstOrDefault(b => Int(b, "buff_id") == int.Parse(v["buff_id"]));
                if (buff == null || Int(buff, "inventory_amount") < 1) throw new Failure("No such buff to use");
                buff["inventory_amount"] = Int(buff, "inventory_amount") - 1;
                // A level_up_loot buff raises a random piece of the chosen hero's loot by its amount.
                var actions = new JsonArray();
                string[] effect = ((string)Def("buff_defines", Int(buff, "buff_id"))?["effect"] ?? "").Split(',');
                if (effect[0] == "level_up_loot" && v.TryGetValue("hero_id", out string heroId))
                {
                    var pieces = (d["loot"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(l => Int(l, "hero_id") == int.Parse(heroId)).ToList();
                    if (pieces.Count == 0) throw new Failure("That hero has no loot");
                    var piece = pieces[random.Next(pieces.Count)];
                    int levels = int.Parse(effect[1]);
                    piece["enchant"] = Int(piece, "enchant") + levels;
                    actions.Add(new JsonObject { ["action"] = "level_up_loot", ["hero_id"] = Int(piece, "hero_id"), ["slot_id"] = Int(piece, "slot_id"), ["amount"] = levels, ["enchant_level"] = Int(piece, "enchant") });
                }
                return new JsonObject { ["actions"] = actions, ["buffs_remaining"] = Int(buff, "inventory_amount") };
            }
            case "termsofserviceaccept":
                d["show_tos"] = v.GetValueOrDefault("accepted") != "true";
                return new JsonObject();
            case "setlastchangelogseen":
                d["last_changelog_seen"] = int.Parse(v["changelog_id"]);
                return new JsonObject();
            case "setlastnewsseen":
                d["last_news_seen"] = int.Parse(v["news_id"]);
                return new JsonObject();
            case "clearunfinishedtransactions":
                d["num_unfinished_transactions"] = 0;
                return new JsonObject();
            // Purchases, premium and DLC: nothing is ever paid for here.
            case "initializepurchase":
            case "verifypremium":
                throw new Failure("Purchases are not available");
            case "claimpremium":
                return new JsonObject { ["okay"] = false, ["rubies_remaining"] = Int(d, "red_rubies"), ["rare_chests_remaining"] = ChestCount(2), ["loot_details"] = new JsonArray() };
            case "checkdlcpurchase":
                return new JsonObject();
            case "getshop":
            {
                // The premium items of the definitions (real money: each a pack of chests named in its
                // properties), then the chests that cost gems, by ten.
                var items = new JsonArray();
                foreach (var item in List("premium_item_defines"))
                    items.Add(new JsonObject
                    {
                        ["item_id"] = Int(item, "id"), ["name"] = (string)item["name"], ["description"] = (string)item["description"], ["rubies"] = false,
                        ["chest_type_id"] = Int(item["properties"], "chest_type_id"), ["rare_chest_count"] = Int(item["properties"], "chest_count"), ["cost"] = Int(item["properties"], "cost"),
                    });
                foreach (var chest in List("chest_type_defines").Where(c => Int(c["details"]?["cost"], "soft_currency") > 0))
                    items.Add(new JsonObject
                    {
                        ["chest_type_id"] = Int(chest, "id"), ["name"] = "10 " + (string)chest["name"] + "s", ["description"] = (string)chest["details"]["card_description"],
                        ["rubies"] = true, ["rare_chest_count"] = 10, ["cost"] = 10 * Int(chest["details"]["cost"], "soft_currency"),
                    });
                return new JsonObject { ["items"] = items };
            }
            case "claimAutoCreditCoupons":
            {
                // The coupons are claimed once, each for the loot of one silver chest (type 1), drawn
                // and kept as openGenericChest does; the call sends no gold rate, so a gold card holds none.
                int coupons = Int(d, "autocredit_coupons_available");
                d["autocredit_coupons_available"] = 0;
                return new JsonObject { ["loot_details"] = OpenChests(coupons, 0) };
            }
            case "submitnewsletteremail":
                d["signed_up_for_newsletter"] = true;
                d["newsletter_email"] = v["email"];
                return new JsonObject();
            case "setcrediteddlcseen":
            {
                int id = int.Parse(v["premium_item_id"]);
                var credited = d["credited_dlc_packages"] as JsonArray ?? new JsonArray();
                foreach (var seen in credited.Where(n => (int)n == id).ToList()) credited.Remove(seen);
                return new JsonObject();
            }
            case "getPlayHistory":
            {
                // The journal's entries kept in the state, newest first, 50 a page, of the type asked for (-1: all).
                int page = int.Parse(v.GetValueOrDefault("page", "1")), type = int.Parse(v.GetValueOrDefault("type", "-1"));
                var entries = (state["play_history"] as JsonArray ?? new JsonArray()).Reverse().Where(e => type < 0 || Int(e, "type") == type);
                return new JsonObject { ["entries"] = new JsonArray(entries.Skip((page - 1) * 50).Take(50).Select(e => e.DeepClone()).ToArray()), ["date"] = Date(Now) };
            }
            case "getreferralstatus":
                return new JsonObject { ["referrals"] = Referrals() };
            case "sendreferralemails":
            {
                // A referral is kept for an address not used before, under the reward's max_referrals.
                int rewardId = int.Parse(v["referral_reward_id"]);
                var reward = referralRewards.OfType<JsonObject>().FirstOrDefault(r => Int(r, "id") == rewardId) ?? throw new Failure("Unknown referral reward " + rewardId);
                var sent = state["referrals"] as JsonArray ?? (JsonArray)(state["referrals"] = new JsonArray());
                string email = v["email"];
                if (sent.Count < Int(reward["properties"], "max_referrals") && !sent.Any(r => (string)r["sent_to"] == email))
                {
                    var stages = (reward["reward_requirements"] as JsonArray ?? new JsonArray()).Select(stage => (JsonNode)new JsonArray(((JsonArray)stage).Select(c =>
                        (JsonNode)new JsonObject { ["display"] = (string)c["condition"], ["req"] = Int(c, "count"), ["progress"] = 0 }).ToArray())).ToArray();
                    sent.Add(new JsonObject
                    {
                        ["id"] = sent.Count + 1, ["created_by_me"] = true, ["sent_to"] = email, ["referral_reward_id"] = rewardId,
                        ["code"] = Guid.NewGuid().ToString("N")[..16].ToUpperInvariant(), ["code_redeemed"] = 0, ["current_reward_index"] = 0,
                        ["reward_status"] = new JsonArray(stages.Select(_ => (JsonNode)0).ToArray()), ["reward_progress"] = new JsonArray(stages),
                    });
                }
                return new JsonObject { ["active_referrals"] = Referrals() };
            }
            // Calls the client only reports (events, actions, exceptions, newsletter and dialog-shown
            // notices) and reads nothing from their answer.
            case "reportaction":
            case "reportException":
            case "newsletterdialogshown":
            case "unsubscribenewsletteremail":
            case "seenratingsdialog":
            case "seenresetdetails":
                return new JsonObject();
            default:
                throw new Failure("Unknown call " + call);
        }
    }

    // The referral rewards on offer and the referrals this player sent.
    JsonObject Referrals() => new()
    {
        ["defines"] = referralRewards.DeepClone(),
        ["referral_data"] = state["referrals"]?.DeepClone() ?? new JsonArray(),
    };

    JsonObject ChestCountAction(int type) => new() { ["action"] = "update_chest_count", ["chest_type_id"] = type, ["count"] = ChestCount(type) };

    // A journal entry as the client's play history reads it.
    void History(int type, JsonObject info)
    {
        var history = state["play_history"] as JsonArray ?? (JsonArray)(state["play_history"] = new JsonArray());
        history.Add(new JsonObject { ["play_history_id"] = history.Count + 1, ["type"] = type, ["history_date"] = Date(Now), ["info"] = info });
    }

    // Server dates as the client reads them (Utils.ServerDateStringToDateTime), in UTC.
    static string Date(long unixSeconds) => DateTimeOffset.FromUnixTimeSeconds(unixSeconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    JsonObject UserDetails()
    {
        var d = Details.DeepClone().AsObject();
        long now = Now;
        d["seconds_since_last_save"] = Math.Max(now - (long)Num(state, "last_save"), 0);
        var adventure = CurrentAdventure();
        if (adventure != null)
        {
            d["adventure_data"] = new JsonObject
            {
                ["gold_growth_rate"] = GoldGrowthRate, ["currency_growth_rate"] = CurrencyGrowthRate, ["first_currency"] = FirstCurrency,
                ["completed"] = ObjectiveMet(adventure),
                ["previously_completed"] = state["completed_adventure_ids"].AsArray().Any(n => (int)n == Int(adventure, "id")),
                ["reset_upgrade_levels"] = d["reset_upgrade_levels"]?.DeepClone() ?? new JsonObject(),
            };
        }
        return new JsonObject
        {
            ["details"] = d, ["current_time"] = now, ["actions"] = new JsonArray(),
            ["normal_chests_remaining"] = ChestCount(1), ["rare_chests_remaining"] = ChestCount(2),
        };
    }

    // A save holds only what changed: heroes and buffs are merged by id, stats by name, the owned
    // familiars take their familiar_assignments by id, everything else replaces the stored value.
    void Merge(JsonObject save)
    {
        var d = Details;
        foreach (var (key, value) in save)
        {
            if (value is JsonArray list && (key == "heroes" || key == "buffs"))
            {
                string idKey = key == "heroes" ? "hero_id" : "buff_id";
                var stored = d[key] as JsonArray ?? (JsonArray)(d[key] = new JsonArray());
                foreach (var item in list.OfType<JsonObject>())
                {
                    var old = stored.OfType<JsonObject>().FirstOrDefault(o => Int(o, idKey) == Int(item, idKey));
                    if (old == null) stored.Add(item.DeepClone());
                    else foreach (var (field, fieldValue) in item) old[field] = fieldValue?.DeepClone();
                }
            }
            else if (value is JsonObject stats && key == "stats")
            {
                var stored = d["stats"] as JsonObject ?? (JsonObject)(d["stats"] = new JsonObject());
                foreach (var (name, stat) in stats) stored[name] = stat?.DeepClone();
            }
            else if (value is JsonObject assignments && key == "familiar_assignments")
            {
                foreach (var familiar in (d["familiars"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    if (assignments[Int(familiar, "familiar_id").ToString()] is JsonNode assignment)
                        familiar["assignment"] = assignment.DeepClone();
            }
            else if (value is JsonArray events && key == "events")
            {
                // An event's tokens are kept in its user_data, as the client reads them.
                foreach (var saved in events.OfType<JsonObject>().Where(e => e.ContainsKey("event_tokens")))
                    foreach (var e in (d["event_details"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(e => Int(e, "event_id") == Int(saved, "event_id")))
                        e["user_data"] = new JsonObject { ["event_tokens"] = Int(saved, "event_tokens") };
            }
            else d[key] = value?.DeepClone();
        }
        d["is_new_game"] = 0;
        state["last_save"] = Now;
    }

    JsonObject CampaignDetails()
    {
        var completed = state["completed_adventure_ids"].AsArray().Select(n => (int)n).ToHashSet();
        var campaigns = new JsonArray();
        foreach (var campaign in List("campaign_defines"))
        {
            var adventures = List("adventure_defines").Where(a => Int(a, "campaign_id") == Int(campaign, "id")).ToList();
            // An adventure_complete requirement holds once that adventure is completed (the others
            // are left to the client); an adventure with one unmet stays locked and its location hidden.
            var conditions = new JsonObject();
            foreach (var a in adventures)
                conditions[Int(a, "id").ToString()] = new JsonArray((a["requirements"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                    .Select(r => (JsonNode)((string)r["condition"] != "adventure_complete" || completed.Contains(Int(r, "adventure_id")))).ToArray());
            var available = adventures.Where(a => conditions[Int(a, "id").ToString()].AsArray().All(met => (bool)met)).ToList();
            campaigns.Add(new JsonObject
            {
                ["campaign_id"] = Int(campaign, "id"),
                ["available_adventure_ids"] = Ints(available.Select(a => Int(a, "id"))),
                ["completed_adventure_ids"] = Ints(adventures.Select(a => Int(a, "id")).Where(completed.Contains)),
                ["locked_adventure_ids"] = Ints(adventures.Except(available).Select(a => Int(a, "id"))),
                ["visible_location_ids"] = Ints(available.Select(a => Int(a, "location_id")).Distinct()),
                ["visible_path_ids"] = new JsonArray(),
                ["adventure_difficulties"] = new JsonObject(),
                ["adventure_conditions"] = conditions,
                ["campaign_conditions"] = new JsonArray(),
                ["locked"] = false,
            });
        }
        return new JsonObject { ["campaigns"] = campaigns, ["reset_details"] = state["reset_details"].DeepClone() };
    }

    // Ends the adventure: a met objective pays the adventure's rewards (the repeat ones after the
    // first time), the gold gained this run earns the campaign's reset currency by the client's own
    // rule (its GoldGained stat), the run starts over and the journal keeps the reset.
    JsonObject SoftReset(bool abandon)
    {
        var d = Details;
        var adventure = CurrentAdventure() ?? throw new Failure("No adventure in progress");
        int id = Int(adventure, "id");
        bool done = !abandon && ObjectiveMet(adventure);
        var completedIds = state["completed_adventure_ids"].AsArray();
        bool first = !completedIds.Any(n => (int)n == id);
        var rewards = new JsonObject();
        int rubiesBefore = Int(d, "red_rubies");
        if (done)
        {
            foreach (var reward in (adventure[first ? "rewards" : "repeat_rewards"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                switch ((string)reward["reward"])
                {
                    case "red_rubies":
                        rewards["red_rubies"] = Int(rewards, "red_rubies") + Int(reward, "amount");
                        d["red_rubies"] = Int(d, "red_rubies") + Int(reward, "amount");
                        break;
                    case "claim_crusader":
                        rewards["crusader_id"] = Int(reward, "crusader_id");
                        Hero(Int(reward, "crusader_id"))["owned"] = 1;
                        break;
                    case "chest":
                        var chests = rewards["chests"] as JsonObject ?? (JsonObject)(rewards["chests"] = new JsonObject());
                        string type = Int(reward, "chest_type_id").ToString();
                        chests[type] = Int(chests, type) + Int(reward, "amount");
                        AddChests(Int(reward, "chest_type_id"), Int(reward, "amount"));
                        break;
                }
            }
            if (first) completedIds.Add(id);
        }
        var stats = d["stats"] as JsonObject ?? (JsonObject)(d["stats"] = new JsonObject());
        double gold = Num(stats, "GoldGained");
        double earned = gold > 0 ? Math.Floor(Math.Pow(CurrencyGrowthRate, Math.Log(gold, GoldGrowthRate) - Math.Log(FirstCurrency, GoldGrowthRate))) : 0;
        var currency = Currency(Int(Def("campaign_defines", Int(adventure, "campaign_id")), "reset_currency_id"));
        History(1, new JsonObject
        {
            ["adventure_id"] = id, ["objective_completed"] = done,
            ["adventure_rewards"] = new JsonObject { ["red_rubies_before"] = rubiesBefore, ["total_red_rubies"] = Int(d, "red_rubies") },
            ["reset_currency"] = new JsonObject { ["current"] = Num(currency, "current_amount"), ["after"] = Num(currency, "current_amount") + earned },
        });
        currency["current_amount"] = Num(currency, "current_amount") + earned;
        currency["total_earned"] = Num(currency, "total_earned") + earned;
        var reset = new JsonObject
        {
            ["adventure_id"] = id, ["highest_area_unlocked"] = Int(d, "highest_area"), ["objective_completed"] = done,
            ["unlocks"] = new JsonObject { ["campaigns_unlocked"] = new JsonArray(), ["locations_unlocked"] = new JsonArray(), ["adventures_unlocked"] = new JsonArray(), ["paths_unlocked"] = new JsonArray() },
            ["rewards"] = new JsonObject { ["adventure_rewards"] = rewards, ["reset_currency"] = earned },
        };
        state["reset_details"] = reset.DeepClone();
        d.Remove("current_adventure_id");
        d["current_area"] = 1;
        d["highest_area"] = 1;
        d["gold"] = "0";
        state["chest_area"] = 0;
        stats["Resets"] = Int(stats, "Resets") + 1;
        foreach (string name in new[] { "GoldGained", "ThisResetMonsterKills", "SecondsSinceReset" }) stats[name] = 0;
        foreach (var hero in (d["heroes"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            hero["level"] = 0;
            hero["upgrades"] = new JsonArray();
            hero.Remove("health");
        }
        reset["actions"] = new JsonArray();
        return reset;
    }

    // A boss area gives its loot_drops once: areas at or below the last rewarded one give none.
    int BossDrops(int level)
    {
        var areas = Areas(CurrentAdventure() ?? throw new Failure("No adventure in progress"));
        if (level <= Int(state, "chest_area") || areas.Count == 0) return 0;
        state["chest_area"] = level;
        return Int(areas[(level - 1) % areas.Count], "loot_drops");
    }

    JsonArray OpenChests(int count, double gold)
    {
        var pool = List("loot_defines").Concat(List("buff_defines")).Where(l => Int(l, "odds") > 0).ToList();
        int odds = Math.Max(1, pool.Sum(l => Int(l, "odds")));
        var loot = new JsonArray();
        for (int i = 0; i < count; i++) loot.Add(OpenChest(pool, odds, gold));
        return loot;
    }

    // One card per chest: a loot item or buff from the definitions, weighted by odds; a loot item
    // when it beats what that hero's slot holds, otherwise the chest's gold.
    JsonObject OpenChest(List<JsonObject> pool, int odds, double gold)
    {
        int roll = random.Next(odds);
        var item = pool.FirstOrDefault(l => (roll -= Int(l, "odds")) < 0);
        if (item != null && List("buff_defines").Contains(item))
        {
            var buffs = Details["buffs"] as JsonArray ?? (JsonArray)(Details["buffs"] = new JsonArray());
            var owned = buffs.OfType<JsonObject>().FirstOrDefault(b => Int(b, "buff_id") == Int(item, "id"));
            if (owned == null) buffs.Add(owned = new JsonObject { ["buff_id"] = Int(item, "id") });
            owned["inventory_amount"] = Int(owned, "inventory_amount") + 1;
            return new JsonObject { ["add_inventory_buff_id"] = Int(item, "id"), ["count"] = 1 };
        }
        if (item != null)
        {
            int hero = Int(item, "hero_id"), slot = Int(item, "slot_id"), rarity = Int(item, "rarity");
            var loot = Details["loot"] as JsonArray ?? (JsonArray)(Details["loot"] = new JsonArray());
            var held = loot.OfType<JsonObject>().FirstOrDefault(o => Int(o, "hero_id") == hero && Int(o, "slot_id") == slot);
            if (held == null || Int(held, "rarity") < rarity)
            {
                var card = new JsonObject { ["loot_action"] = "equip", ["add_item_id"] = Int(item, "id"), ["rarity"] = rarity };
                var old = held == null ? null : List("loot_defines").FirstOrDefault(l => Int(l, "hero_id") == hero && Int(l, "slot_id") == slot && Int(l, "rarity") == Int(held, "rarity"));
                if (old != null) card["remove_item_id"] = Int(old, "id");
                if (held == null) loot.Add(new JsonObject { ["hero_id"] = hero, ["slot_id"] = slot, ["rarity"] = rarity });
                else held["rarity"] = rarity;
                return card;
            }
        }
        return new JsonObject { ["add_gold_amount"] = gold };
    }

    JsonObject CurrentAdventure() => Details.ContainsKey("current_adventure_id") ? Def("adventure_defines", Int(Details, "current_adventure_id")) : null;

    // The adventure's areas are those of its area set, by id; levels cycle through them.
    List<JsonObject> Areas(JsonObject adventure) =>
        List("adventure_area_defines").Where(a => Int(a, "area_set_id") == Int(adventure, "area_set_id")).OrderBy(a => Int(a, "id")).ToList();

    // As the client checks them: reach_area needs that area available, complete_area the one after.
    // Other conditions are tracked by the client only and don't hold back completion here.
    bool ObjectiveMet(JsonObject adventure)
    {
        int highest = Int(Details, "highest_area");
        foreach (var objective in (adventure["objectives"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            string condition = (string)objective["condition"];
            if (condition == "reach_area" && highest < Int(objective, "area")) return false;
            if (condition == "complete_area" && highest <= Int(objective, "area")) return false;
        }
        return true;
    }

    JsonObject Hero(int id)
    {
        var heroes = Details["heroes"] as JsonArray ?? (JsonArray)(Details["heroes"] = new JsonArray());
        var hero = heroes.OfType<JsonObject>().FirstOrDefault(h => Int(h, "hero_id") == id);
        if (hero == null) heroes.Add(hero = new JsonObject { ["hero_id"] = id, ["level"] = 0, ["upgrades"] = new JsonArray() });
        return hero;
    }

    JsonObject Currency(int id)
    {
        var currencies = Details["reset_currencies"] as JsonArray ?? (JsonArray)(Details["reset_currencies"] = new JsonArray());
        var currency = currencies.OfType<JsonObject>().FirstOrDefault(c => Int(c, "currency_id") == id);
        if (currency == null) currencies.Add(currency = new JsonObject { ["currency_id"] = id, ["current_amount"] = 0, ["total_spent"] = 0, ["total_earned"] = 0 });
        return currency;
    }

    JsonObject UpgradeLevels() => Details["reset_upgrade_levels"] as JsonObject ?? (JsonObject)(Details["reset_upgrade_levels"] = new JsonObject());

    // Same curve as the client's ResetUpgradeDef.CostWithScaling.
    static double UpgradeCost(JsonObject upgrade, int level) => Math.Floor(Num(upgrade["cost"], "base_cost") * Math.Pow(Num(upgrade["cost"], "scaling"), level));

    bool Spend(JsonObject d, int rubies)
    {
        if (Int(d, "red_rubies") < rubies) return false;
        d["red_rubies"] = Int(d, "red_rubies") - rubies;
        d["red_rubies_spent"] = Int(d, "red_rubies_spent") + rubies;
        return true;
    }

    int ChestCount(int type) => Int(Details["chests"], type.ToString());

    void AddChests(int type, int count)
    {
        var chests = Details["chests"] as JsonObject ?? (JsonObject)(Details["chests"] = new JsonObject());
        chests[type.ToString()] = ChestCount(type) + count;
    }

    IEnumerable<JsonObject> List(string key) => (defs[key] as JsonArray ?? new JsonArray()).OfType<JsonObject>();
    JsonObject Def(string key, int id) => List(key).FirstOrDefault(o => Int(o, "id") == id);
    static JsonArray Ints(IEnumerable<int> values) => new(values.Select(i => (JsonNode)i).ToArray());
    static int Int(JsonNode node, string key) => (int)Num(node, key);

    // Numbers may come as JSON numbers or as digit strings (the client sends gold as a string).
    static double Num(JsonNode node, string key)
    {
        var value = node?[key] as JsonValue;
        if (value == null) return 0;
        if (value.TryGetValue(out double number)) return number;
        if (value.TryGetValue(out bool flag)) return flag ? 1 : 0;
        return double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : 0;
    }
}
