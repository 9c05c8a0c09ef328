/*
 * Runs a small scam-spotting quiz from a fixed set of six scenarios, each a message with three
 * answers of which one is marked Safe and each carrying an explanation to show afterwards. Pick
 * reads the scenario Ids in FinanceState.ScamsSeen to put unseen scenarios first, and Record adds
 * to that list, so calling Record after each answer is what moves later picks on to fresh
 * messages. Record also tallies passed and failed answers, and only a safe answer raises a finance
 * event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.State;

namespace WelneLia.Core.Finance
{
    /// <summary>
    /// A short lesson inside the bank. The player reads a message, the kind of thing
    /// that really lands on lives, and has to decide whether it is a scam. Getting it
    /// wrong costs nothing but the lesson, which is the point: nothing is taken from
    /// the player for being conned, the mistake is safe here.
    /// </summary>
    public sealed record ScamChoice(string Text, bool Safe, string Explanation);

    /// <summary>
    /// Id is the key stored in ScamsSeen, so each scenario needs its own Id: two scenarios with the
    /// same Id would count as seen together. The safe choice sits second in some scenarios and
    /// third in others, so its position gives no hint.
    /// </summary>
    public sealed record ScamScenario(string Id, string Channel, string From, string Message, ScamChoice[] Choices);

    /// <summary>
    /// Holds no state of its own: everything it reads or changes lives in the FinanceState passed
    /// to each method.
    /// </summary>
    public static class ScamScenarios
    {
        /// <summary>
        /// The order of scenarios here has no effect on play, because Pick shuffles both the unseen
        /// and the seen groups before taking from them.
        /// </summary>
        public static readonly ScamScenario[] All = new ScamScenario[]
        {
            new ScamScenario("locked_account", "Text message", "+1 (555) 013-8821",
                "BANK ALERT: Your account has been locked for unusual activity. Verify your details within 24 hours at secure-bank-verify.co/login or it will be closed.",
                new[]
                {
                    new ScamChoice("Tap the link and log in to unlock it", false,
                        "That link goes to a copy of the bank's page that steals your login. Banks do not text links asking you to log in."),
                    new ScamChoice("Ignore the text. Open the bank's official app, or call the number on the back of your card, to check", true,
                        "Right. Go to the bank yourself, using a number or app you already trust, never one in the message."),
                    new ScamChoice("Reply with your PIN so they can unlock it", false,
                        "A bank never asks for your PIN. Anyone who does is trying to empty your account."),
                }),
            new ScamScenario("gift_card_win", "Email", "rewards@telnelin-prize-draw.biz",
                "Congratulations! You won a $500 gift card. Pay a $9.99 shipping fee with your debit card to claim it. Offer ends tonight!",
                new[]
                {
                    new ScamChoice("Pay the $9.99, it is a small price for $500", false,
                        "There is no prize. The fee is how they get your card number, and then they take much more."),
                    new ScamChoice("Delete it and report it as spam", true,
                        "Right. You cannot win a draw you never entered, and real prizes never ask you to pay to receive them."),
                    new ScamChoice("Forward it to your friends so they can win too", false,
                        "That puts your friends at risk. Report it instead."),
                }),
            new ScamScenario("cheque_job", "Job offer email", "hr@remote-work-fast.net",
                "Work from home and earn $400 a day. We will mail you a cheque for equipment. Deposit it, keep $100, and wire the remaining $300 to our supplier.",
                new[]
                {
                    new ScamChoice("Deposit the cheque and wire the $300 back", false,
                        "The cheque will bounce days later, and the money you wired is gone. This is the fake cheque scam."),
                    new ScamChoice("Ask them for more details before you decide", false,
                        "There is nothing more to learn: the offer already asks you to send money back, which real employers never do."),
                    new ScamChoice("Decline. A real employer never sends money first and asks you to send some back", true,
                        "Right. A job that asks you to pay or wire money is a scam, even if the cheque looks real."),
                }),
            new ScamScenario("friend_cards", "Direct message", "Sam (new account)",
                "Hey it is Sam, my phone broke and I am stuck away from home. Can you buy two gift cards and send me the codes? I will pay you back tomorrow!",
                new[]
                {
                    new ScamChoice("Send the codes quickly, Sam is in trouble", false,
                        "Scammers copy photos and names to pose as friends. Gift card codes cannot be traced or taken back."),
                    new ScamChoice("Call or text Sam on the number you already have to check it is really them", true,
                        "Right. Always check with the real person through a way you already trust before you send anything."),
                    new ScamChoice("Send one card to be safe", false,
                        "Even one card is gone for good, and it tells them you will pay."),
                }),
            new ScamScenario("overpay", "Marketplace message", "buyer_jordan88",
                "I will buy your bike. I sent you a cheque for $450, but it is $150 too much. Deposit it and send me back the difference by gift card.",
                new[]
                {
                    new ScamChoice("Deposit it and send back $150", false,
                        "The cheque will be returned as fake, and you will have paid out $150 of your own money."),
                    new ScamChoice("Decline the overpayment and only accept the exact price through a safe method", true,
                        "Right. An overpayment you are asked to return is a classic scam."),
                    new ScamChoice("Cash it first, then send the money once the bank says it cleared", false,
                        "Banks make the funds available before a fake cheque is caught, so it looks fine until it is too late."),
                }),
            new ScamScenario("tax_call", "Phone call", "Unknown caller",
                "This is the tax agency. You owe back taxes and a warrant will be issued unless you pay today with prepaid cards. Stay on the line.",
                new[]
                {
                    new ScamChoice("Do as they say to avoid arrest", false,
                        "Tax agencies write to you first, never demand prepaid cards and never threaten arrest on a call."),
                    new ScamChoice("Give them your Social Security number to check your file", false,
                        "They are fishing for your number to steal your identity."),
                    new ScamChoice("Hang up. The real agency contacts you by mail and never takes payment in gift cards", true,
                        "Right. Pressure and threats are the sign of a scam. Hang up and do not call back the number."),
                }),
        };

        /// <summary>
        /// Picks scenarios the player has not yet seen, so the lesson stays fresh each time.
        /// Once they have all been seen it starts reusing them rather than running out.
        /// </summary>
        public static List<ScamScenario> Pick(FinanceState f, int count, Random rng)
        {
            // Shuffles by sorting on random keys. OrderBy draws one rng.Next() per scenario and
            // sorts by those draws, and ToList makes the draws happen here, before the seen group
            // is built.
            var unseen = All.Where(s => !f.ScamsSeen.Contains(s.Id)).OrderBy(_ => rng.Next()).ToList();
            // This group is kept so a player who has seen everything still gets scenarios. It is
            // not materialized and is only read as far as Take below needs it.
            var seen = All.Where(s => f.ScamsSeen.Contains(s.Id)).OrderBy(_ => rng.Next());
            // Unseen scenarios always come before seen ones. Example: six scenarios, four seen,
            // count 3 gives the two unseen in random order, then one random seen scenario. A count
            // above six returns all six without repeats, and a count of zero or less returns an
            // empty list.
            return unseen.Concat(seen).Take(count).ToList();
        }

        /// <summary>
        /// Nothing here checks that choice is one of scenario's own Choices. The caller must pass
        /// the pair the player actually answered.
        /// </summary>
        public static void Record(FinanceState f, ScamScenario scenario, ScamChoice choice)
        {
            // The scenario is marked seen whether the answer was right or wrong. A failed scenario
            // therefore also drops behind unseen ones in the next Pick instead of being asked
            // again at once.
            f.ScamsSeen.Add(scenario.Id);
            // Safe alone decides the outcome, so the explanation text plays no part in scoring.
            if (choice.Safe)
            {
                // Only a pass raises "scam_passed". A failure just increments ScamsFailed below
                // and raises no event, matching the rule that being conned here costs the player
                // nothing.
                f.ScamsPassed++;
                FinanceEvents.Raise("scam_passed");
            }
            else f.ScamsFailed++;
        }
    }
}
