/*
 * Checks how TikTokGiftSettlement turns repeated gift-streak reports into credits. Simulator
 * frames are parsed by the relay monitor, or rebuilt as webcast gift messages, then turned into
 * settlement inputs under a room key and settled in order on one settlement instance. That
 * instance keeps chains and seen message IDs, so every outcome depends on call order. Further
 * tests pin the simulator's streak rules and quantity limits, direct inputs with each refusal
 * reason, moving chains to a promoted room, and the generated webcast classes' descriptors.
 */
using BelbeFen;
using TikTokLive;
using Xunit;
using Relay = BelbeFen.TikTokRelayMonitor;
using Settlement = BelbeFen.TikTokGiftSettlement;

namespace FenneRen.Tests;

public class GiftSettlementTests
{
    static readonly TikTokGiftSimulator.Sender Viewer = new("simulator:quick", "Simulator", "simulator", "");
    /// <summary>
    /// The third argument comes back as the webcast gift's DiamondCount. The fourth marks a combo
    /// gift, which the non-combo case turns off with a with-expression.
    /// </summary>
    static readonly TikTokGiftSimulator.Gift Rose = new(5655, "Rose", 1, true);

    /// <summary>
    /// Each frame is parsed, converted with FromRelay under the given room and settled in sequence
    /// on the one instance, so later results see the state earlier frames left. The null-forgiving
    /// operator assumes every simulated frame parses.
    /// </summary>
    static List<Settlement.Result> SettleRelay(Settlement settlement, IEnumerable<string> frames, string room)
        => frames.Select(f => settlement.Settle(Settlement.FromRelay(Relay.Parse(f)!, room))).ToList();

    [Fact]
    public void Relay_scenario_with_duplicates_and_end_credits_each_quantity_once()
    {
        // The quantities are split by a full-width comma. With duplicate and end set, every frame
        // arrives twice and a closing frame follows, so two clicks give six frames.
        var frames = new TikTokGiftSimulator().Scenario(Viewer, Rose, 0, "5，3", duplicate: true, end: true);
        var results = SettleRelay(new Settlement(), frames, "test:run");
        // The streak grows to 5, then 8, so 5 and then 8 − 5 = 3 are credited, 8 in total. Each
        // repeat of a message ID earns nothing, and the end frame, still at 8, is already
        // credited.
        Assert.Equal(new long[] { 5, 0, 3, 0, 0, 0 }, results.Select(r => r.Credit));
        Assert.Equal(new[] { "increment", "duplicate_message", "increment", "duplicate_message", "already_credited", "duplicate_message" },
            results.Select(r => r.Reason));
    }

    [Fact]
    public void Quick_clicks_replayed_as_webcast_gifts_credit_the_growth_of_one_combo()
    {
        var simulator = new TikTokGiftSimulator();
        // The second click comes 1000 ms after the first, inside the combo. Flushing at 1000 +
        // IdleMilliseconds closes the combo, so three frames result.
        var frames = simulator.Click(Viewer, Rose, 0, 5).Concat(simulator.Click(Viewer, Rose, 1000, 3))
            .Concat(simulator.Flush(1000 + TikTokGiftSimulator.IdleMilliseconds)).ToList();
        var settlement = new Settlement();
        var gifts = new List<WebcastGiftMessage>();
        var credits = new List<long>();
        foreach (var ev in frames.Select(f => Relay.Parse(f)!))
        {
            // Each relay event is rewritten as webcast wire bytes and parsed back, so settlement
            // reads the webcast form while the relay's message ID is passed alongside.
            var gift = WebcastGiftMessage.Parser.ParseFrom(GiftWireSimulation.Webcast(ev));
            gifts.Add(gift);
            credits.Add(settlement.Settle(Settlement.FromWebcast(gift, ev.MsgId, "test:run")).Credit);
        }
        // RepeatCount runs 5, 8, 8 in one group, so the credits are the growth: 5, then 3, then 0
        // for the end frame.
        Assert.Equal(new long[] { 5, 3, 0 }, credits);
        Assert.Equal(new long[] { 5, 8, 8 }, gifts.Select(g => g.RepeatCount));
        Assert.Equal(new[] { 0, 0, 1 }, gifts.Select(g => g.RepeatEnd));
        Assert.Single(gifts.Select(g => g.GroupId).Distinct());
        Assert.All(gifts, g => Assert.Equal(("Rose", 5655L, 1, "simulator"), (g.Gift.Name, g.Gift.Id, g.Gift.DiamondCount, g.User.DisplayId)));
    }

    [Fact]
    public void Simulator_ends_streaks_on_gift_change_over_1000_and_for_non_combo_gifts()
    {
        var simulator = new TikTokGiftSimulator();
        simulator.Click(Viewer, Rose, 0, 100);
        var other = Rose with { Id = 1 };
        // Switching to another gift ID at 10 ms first closes the Rose streak at 100 with RepeatEnd
        // 1. It then opens the new gift's streak at 1 under a fresh group.
        var changed = simulator.Click(Viewer, other, 10).Select(f => Relay.Parse(f)!).ToList();
        Assert.Equal(new[] { (5655L, 100, 1), (1L, 1, 0) }, changed.Select(e => (e.GiftId, e.RepeatCount, e.RepeatEnd)));
        Assert.NotEqual(changed[0].GroupId, changed[1].GroupId);

        // Nine clicks of 100 take the new streak from 1 to 901.
        for (var i = 0; i < 9; i++) simulator.Click(Viewer, other, 20, 100);
        // Another 100 would make 1001, over the 1000 limit, so the streak ends at 901 and a new
        // one starts at 100.
        var over = simulator.Click(Viewer, other, 30, 100).Select(f => Relay.Parse(f)!).ToList();
        Assert.Equal(new[] { (901, 1), (100, 0) }, over.Select(e => (e.RepeatCount, e.RepeatEnd)));

        // A non-combo gift gives a single frame with GroupId 0 and RepeatEnd 1, and the simulator
        // keeps no progress for it.
        var single = Relay.Parse(simulator.Click(Viewer, Rose with { Name = "Lion", Combo = false }, 40).Single())!;
        Assert.Equal((0L, 1, 0), (single.GroupId, single.RepeatEnd, single.GiftType));
        Assert.Equal((0, 0L), simulator.Progress(Viewer.Id, "Lion", 40));
    }

    /// <summary>
    /// Refused lists: a zero, 101, a non-number, eleven entries summing 1001, and twenty-one
    /// entries of one.
    /// </summary>
    [Theory]
    [InlineData("0")]
    [InlineData("101")]
    [InlineData("1,x")]
    [InlineData("100,100,100,100,100,100,100,100,100,100,1")]
    [InlineData("1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1,1")]
    public void Quantities_outside_the_limits_are_refused(string text)
        => Assert.Throws<FormatException>(() => TikTokGiftSimulator.ParseQuantities(text));

    [Fact]
    public void Settle_refuses_bad_input_and_credits_only_growth()
    {
        var settlement = new Settlement();
        // All inputs share the room, the gift and a zero last field; only the group, message ID,
        // count and user vary.
        Settlement.Input Gift(long group, long message, long count, string user = "id:1") => new("room:1", user, "id:5", group, message, count, 0);
        Assert.Equal("invalid_count", settlement.Settle(Gift(7, 1, 0)).Reason);
        Assert.Equal("missing_chain_identity", settlement.Settle(Gift(7, 1, 3, user: "")).Reason);
        // First report in group 7: nothing came before, so all 4 are credited.
        Assert.Equal((0L, 4L, "increment"), Tuple(settlement.Settle(Gift(7, 1, 4))));
        // Message ID 1 was already seen, so the higher count 9 is ignored without touching the
        // chain.
        Assert.Equal((4L, 0L, "duplicate_message"), Tuple(settlement.Settle(Gift(7, 1, 9))));
        // A new ID reporting 3, no more than the 4 already credited, credits nothing.
        Assert.Equal((4L, 0L, "already_credited"), Tuple(settlement.Settle(Gift(7, 2, 3))));
        // Count 6 on a new ID credits 6 − 4 = 2.
        Assert.Equal((4L, 2L, "increment"), Tuple(settlement.Settle(Gift(7, 3, 6))));
        // Group 0 means no chain, so each report is credited in full and leaves no previous value,
        // whatever its message ID, 0 included.
        Assert.Equal((0L, 6L, "independent"), Tuple(settlement.Settle(Gift(0, 4, 6))));
        Assert.Equal((0L, 6L, "independent"), Tuple(settlement.Settle(Gift(0, 0, 6))));
    }

    [Fact]
    public void Promoted_creator_room_keeps_its_chains_and_message_ids()
    {
        var settlement = new Settlement();
        // A chain of 4 is recorded under the creator key before the room is known.
        settlement.Settle(new("creator:host", "id:1", "id:5", 7, 1, 4, 0));
        // After promotion, the room key carries the creator key's chain and its seen message IDs.
        settlement.PromoteRoom("creator:host", "room:9");
        Assert.Equal("duplicate_message", settlement.Settle(new("room:9", "id:1", "id:5", 7, 1, 8, 0)).Reason);
        Assert.Equal((4L, 2L, "increment"), Tuple(settlement.Settle(new("room:9", "id:1", "id:5", 7, 2, 6, 0))));
        // The creator key starts over at 0, so the chain moved rather than being shared.
        Assert.Equal((0L, 4L, "increment"), Tuple(settlement.Settle(new("creator:host", "id:1", "id:5", 7, 3, 4, 0))));
    }

    [Fact]
    public void Generated_webcast_classes_match_the_file_descriptor()
    {
        // Each generated message class's static Descriptor must be the very instance the file
        // descriptor lists.
        foreach (var type in TiktokReflection.Descriptor.MessageTypes)
            Assert.Same(type, type.ClrType.GetProperty("Descriptor")!.GetValue(null));
    }

    /// <summary>
    /// Flattens a result to previous, credit and reason for tuple comparison.
    /// </summary>
    static (long, long, string) Tuple(Settlement.Result r) => (r.Previous, r.Credit, r.Reason);
}
