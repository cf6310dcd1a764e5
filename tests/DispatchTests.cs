/*
 * Checks that DispatchJournal keeps a pending dispatch in a file and refuses a file that holds
 * JSON null. Also checks which payment method, verification, approval, mode and authoriser
 * combinations let DispatchEngine.PaymentAllowsDispatch print.
 */
using Jalviren.Connector.Api;
using Jalviren.Connector.Services;

namespace Jalviren.Connector.Tests;

public sealed class DispatchTests : IDisposable
{
    private readonly Workspace _space = new();

    public void Dispose() => _space.Dispose();

    /// <summary>
    /// Builds a dispatch with fixed ids; only the payment fields vary. Approval defaults to
    /// accepted, mode to Auto, and there is no authoriser.
    /// </summary>
    private static Dispatch Paid(string? method, string? verification, string? approval = "accepted",
        string? mode = "Auto", string? authorisedBy = null) =>
        new("o-1", "A-1", "d-1", 1, [], method, verification, approval, authorisedBy, mode);

    [Fact]
    public void The_journal_keeps_a_dispatch_until_cleared()
    {
        var journal = new DispatchJournal(Path.Combine(_space.Root, "j", "pending.json"));
        Assert.Null(journal.Load());

        var pending = new PendingDispatch(Paid("merchant_checkout", "provider_verified"), "Front", "submitted", "7",
            Guid.NewGuid(), ["Front", "Colour"]);
        journal.Save(pending);
        var loaded = journal.Load()!;
        Assert.Equal(("submitted", "7", pending.CompletionKey), (loaded.Stage, loaded.JobId, loaded.CompletionKey));
        Assert.Equal(["Front", "Colour"], loaded.Printers!);

        journal.Clear();
        // A second Clear with nothing saved must not throw.
        journal.Clear();
        Assert.Null(journal.Load());
    }

    [Fact]
    public void A_journal_holding_null_is_refused()
    {
        var path = Path.Combine(_space.Root, "pending.json");
        File.WriteAllText(path, "null");
        // A file holding null is treated as damaged rather than read as "nothing pending".
        Assert.Throws<InvalidDataException>(() => new DispatchJournal(path).Load());
    }

    [Fact]
    public void Payment_allows_a_print_only_as_paid_and_approved()
    {
        // The legacy triple is allowed even with no mode, but a pending approval blocks it just as
        // it blocks a verified checkout.
        Assert.True(DispatchEngine.PaymentAllowsDispatch(Paid("legacy", "legacy", "legacy", mode: null)));
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("legacy", "legacy", "pending")));
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("merchant_checkout", "provider_verified", "pending")));

        Assert.True(DispatchEngine.PaymentAllowsDispatch(Paid("merchant_checkout", "provider_verified")));
        // A checkout confirmed only by the shop is not enough, and Paused mode blocks even a
        // verified one.
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("merchant_checkout", "shop_confirmed")));
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("merchant_checkout", "provider_verified", mode: "Paused")));

        // Counter payments need an Assisted dispatch that someone authorised.
        Assert.True(DispatchEngine.PaymentAllowsDispatch(Paid("pay_at_shop", "unpaid", mode: "Assisted", authorisedBy: "anna")));
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("pay_at_shop", "unpaid", mode: "Auto", authorisedBy: "anna")));
        // An authoriser that is only whitespace counts as none.
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("pay_at_shop", "unpaid", mode: "Assisted", authorisedBy: " ")));
        Assert.True(DispatchEngine.PaymentAllowsDispatch(Paid("direct_upi", "provider_verified", mode: "Assisted", authorisedBy: "anna")));
        // A direct_upi payment must also be provider_verified, even in Assisted mode with an
        // authoriser.
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("direct_upi", "unpaid", mode: "Assisted", authorisedBy: "anna")));

        // A method not covered by any rule is refused.
        Assert.False(DispatchEngine.PaymentAllowsDispatch(Paid("voucher", "provider_verified")));
    }
}
