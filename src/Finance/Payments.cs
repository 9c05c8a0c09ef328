using WelneLia.Core.State;

namespace WelneLia.Core.Finance;

/// <summary>
/// Paying for something. The method the player prefers first, then cash, debit and credit in turn.
/// The message that comes back says why a payment was declined or what it cost.
/// </summary>
public static class Payments
{
    /// <summary>The card the player has chosen to use.</summary>
    public static PayMethod PreferredMethod(SaveModel save)
    {
        if (save.Finance.PreferCredit && CreditService.HasUsableCard(save.Finance)) return PayMethod.Credit;
        if (save.Finance.PreferDebit)
        {
            BankAccount acc = save.Finance.Checking;
            if (acc is not null && acc.HasDebitCard) return PayMethod.Debit;
        }
        return PayMethod.Cash;
    }

    /// <summary>Choose what a purchase with no card asks for. Cash clears both, the cards do not mix.</summary>
    public static void SetPreferred(SaveModel save, PayMethod method)
    {
        save.Finance.PreferDebit = method == PayMethod.Debit;
        save.Finance.PreferCredit = method == PayMethod.Credit;
    }

    public static string Name(PayMethod method) => method switch
    {
        PayMethod.Debit => "debit card",
        PayMethod.Credit => "credit card",
        _ => "cash",
    };

    /// <summary>The first form of payment that will actually clear, or null if nothing will.</summary>
    public static PayMethod? Resolve(SaveModel save, double cost)
    {
        // Distinct removes the preferred method's duplicate while keeping it first, then cash,
        // debit and credit.
        List<PayMethod> methods = new[] { PreferredMethod(save), PayMethod.Cash, PayMethod.Debit, PayMethod.Credit }.Distinct().ToList();
        decimal amount = Money.FromDouble(cost);
        foreach (PayMethod method in methods)
        {
            if (method == PayMethod.Debit)
            {
                BankAccount acc = save.Finance.Checking;
                // A debit card draws on checking and can top it up from savings, but prefer the
                // others for money that checking does not hold.
                if (acc is not null && acc.Balance < amount) continue;
            }
            if (Check(save, cost, method).Approved) return method;
        }
        // Nothing cleared from what is on hand: take any form that will, overdraft included.
        foreach (PayMethod method in methods)
        {
            // The second pass allows debit with a savings transfer or overdraft, paying the fees
            // only as a last resort.
            if (Check(save, cost, method).Approved) return method;
        }
        return null;
    }

    /// <summary>Whether any form of payment would clear <paramref name="cost"/>.</summary>
    public static bool CanAfford(SaveModel save, double cost) => Resolve(save, cost) != null;

    /// <summary>What a job paid the day before actually does to the player: a charge or a cash payout.</summary>
    public static void Settle(SaveModel save, double net, string memo, string category)
    {
        // A positive net is a cost to the player, and a negative net is money paid out in cash.
        if (net > 0) Charge(save, net, memo, category);
        else if (net < 0) save.Wallet += -net;
    }

    /// <summary>
    /// What to tell someone who cannot pay, so a declined card reads as a decline and not as a
    /// price. With cost given and no card preferred it is the amount, which is right when the
    /// purchase is going to be cash.
    /// </summary>
    public static string ShortfallText(SaveModel save, double cost = 0)
    {
        if (PreferredMethod(save) != PayMethod.Cash) return "Your card would be declined";
        return cost > 0 ? $"You need ${cost:0.##}" : "Not enough cash";
    }

    public static PayResult Check(SaveModel save, double cost, PayMethod method)
    {
        decimal amount = Money.FromDouble(cost);
        // A zero or negative cost is always approved and never charged.
        if (amount <= 0m) return new PayResult(true, "");

        if (method == PayMethod.Cash)
        {
            return (decimal)save.Wallet >= amount ? new PayResult(true, "") : new PayResult(false, "Not enough cash.");
        }
        if (method == PayMethod.Credit)
        {
            if (!CreditService.HasUsableCard(save.Finance)) return new PayResult(false, "You have no credit card.");
            return CreditService.CardFor(save.Finance, amount) is null ? new PayResult(false, "Declined: over your credit limit.") : new PayResult(true, "");
        }

        BankAccount acct = save.Finance.Checking;
        if (acct is null || !acct.HasDebitCard) return new PayResult(false, "You have no debit card.");
        if (acct.Balance >= amount) return new PayResult(true, "");

        BankAccount savings = save.Finance.Savings;
        if (acct.OverdraftFromSavings && savings is not null && savings.Balance >= amount - acct.Balance) return new PayResult(true, "");
        // Coverage approves any amount with no limit shown here. Charge applies the fee.
        if (acct.OverdraftCoverage) return new PayResult(true, ""); // will dip negative, fee charged after
        return new PayResult(false, "Declined: insufficient funds.");
    }

    /// <summary>Charge a purchase. Credit posts a balance; debit draws on checking, savings transfer first, overdraft last.</summary>
    public static PayResult Charge(SaveModel save, double cost, string memo, string category = "Other")
    {
        PayMethod? resolved = Resolve(save, cost);
        // If nothing clears, this falls back to the preferred method, and Check then returns its
        // decline message.
        return Charge(save, cost, memo, resolved ?? PreferredMethod(save), category);
    }
    public static PayResult Charge(SaveModel save, double cost, string memo, PayMethod method, string category = "Other")
    {
        PayResult check = Check(save, cost, method);
        if (!check.Approved) return check;
        decimal amount = Money.FromDouble(cost);
        // Repeats the zero guard because Check returns early for it and nothing must be posted.
        if (amount <= 0m) return check;

        Budgeting.RecordSpend(save, amount, category);

        if (method == PayMethod.Cash)
        {
            save.Wallet -= cost;
            return check;
        }
        if (method == PayMethod.Credit)
        {
            CreditCard card = CreditService.CardFor(save.Finance, amount);
            card.Balance += amount;
            CreditService.Refresh(save);
            return new PayResult(true, "Charged to your credit card. You pay it back from the statement.");
        }

        BankAccount acc = save.Finance.Checking;
        decimal fee = 0m;
        string notice = "";
        if (acc.Balance < amount)
        {
            BankAccount savings = save.Finance.Savings;
            decimal shortfall = amount - acc.Balance;
            if (acc.OverdraftFromSavings && savings is not null && savings.Balance >= shortfall)
            {
                // The shortfall is moved in before the purchase so checking never goes negative on
                // this path. The $10 fee comes out of savings, which can push savings below zero.
                Bank.Post(save, savings, -shortfall, TransactionKind.TransferOut, "Overdraft transfer to checking");
                Bank.Post(save, acc, shortfall, TransactionKind.TransferIn, "Overdraft transfer from savings");
                Bank.Post(save, savings, -Bank.OverdraftTransferFee, TransactionKind.Fee, "Overdraft transfer fee");
                fee = Bank.OverdraftTransferFee;
                notice = $"The bank moved {Money.Format(shortfall)} from savings ({Money.Format(fee)} fee).";
                Bank.Post(save, acc, -amount, TransactionKind.Purchase, memo);
                return new PayResult(true, notice, fee);
            }
            // Uses the product's own overdraft fee, or $35 when none is found.
            decimal charge = AccountProducts.Get(acc.ProductId)?.OverdraftFee ?? 35m;
            notice = $"Your account is overdrawn: {Money.Format(charge)} overdraft fee.";
            Bank.Post(save, acc, -amount, TransactionKind.Purchase, memo);
            // The fee comes after the purchase, so checking is overdrawn by the amount plus the
            // fee.
            Bank.Post(save, acc, -charge, TransactionKind.Fee, "Overdraft fee");
            return new PayResult(true, notice, charge);
        }

        Bank.Post(save, acc, -amount, TransactionKind.Purchase, memo);
        return new PayResult(true, "");
    }

    /// <summary>
    /// Take a cost out with no approval check: from checking when it covers the amount, otherwise
    /// from cash, even if that leaves the wallet negative.
    /// </summary>
    public static void ChargeBill(SaveModel save, double cost, string memo)
    {
        if (cost <= 0) return;
        decimal amount = Money.FromDouble(cost);
        BankAccount acc = save.Finance.Checking;
        // There is no partial split. Checking pays all or nothing, and otherwise the whole cost
        // comes from cash.
        if (acc is not null && acc.Balance >= amount) Bank.Post(save, acc, -amount, TransactionKind.Bill, memo);
        else save.Wallet -= cost;
    }
}
