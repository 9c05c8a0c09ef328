namespace WelneLia.Core.Finance;

/// <summary>What a line of account history was.</summary>
public enum TransactionKind
{
    Deposit,
    Withdrawal,
    TransferIn,
    TransferOut,
    Cheque,
    Paycheck,
    Purchase,
    Refund,
    Bill,
    Fee,
    Interest,
}

/// <summary>The kinds of bank account.</summary>
public enum AccountType
{
    Checking,
    Savings,
}

/// <summary>What a card's autopay pays from checking: nothing, the minimum or the whole statement.</summary>
public enum AutopayMode
{
    Off,
    Minimum,
    Full,
}

/// <summary>Where a recurring bill stands on a given day.</summary>
public enum BillStatus
{
    Upcoming,
    Due,
    Overdue,
    Cancelled,
}

/// <summary>What happened on the credit file.</summary>
public enum CreditEventKind
{
    Opened,
    OnTime,
    Late,
    Collection,
    Closed,
}

/// <summary>The W-4 filing status.</summary>
public enum FilingStatus
{
    Single,
    Exempt,
}

/// <summary>Where a tax year's return stands.</summary>
public enum TaxSeason
{
    NotYet,
    Open,
    Overdue,
    Filed,
}

/// <summary>What a loan paid for.</summary>
public enum LoanKind
{
    Auto,
    Student,
}

/// <summary>What a surprise life event damaged.</summary>
public enum LifeEventKind
{
    Medical,
    CarDamage,
    HomeDamage,
}

/// <summary>The big purchases that can be financed.</summary>
public enum PurchaseKind
{
    Car,
    Tuition,
}
