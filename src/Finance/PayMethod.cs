namespace WelneLia.Core.Finance;

/// <summary>How a purchase is paid: cash from the wallet, the checking account's debit card, or a credit card.</summary>
public enum PayMethod
{
    Cash,
    Debit,
    Credit,
}
