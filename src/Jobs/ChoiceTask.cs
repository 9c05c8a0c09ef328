namespace WelneLia.Core.Jobs
{
    /// <summary>Pick the right button: a cash payout, a shift end, a ride type, the home to turn over.</summary>
    public sealed record ChoiceTask(string Title, string Prompt, string[] Options, int Correct, string Lesson)
        : WorkTask(Title, Prompt, Lesson)
    {
        public string[] Options { get; set; } = Options;

        public int Correct { get; set; } = Correct;

        /// <summary>What each option looks like in the 3D view (figure, desk, till, vehicle), one per option, when a task shows the floor.</summary>
        public string[]? OptionSprites { get; set; }

        /// <summary>The models in the view and the poses playing, when the options are just descriptions and the floor should show the subject.</summary>
        public (string SpriteId, int PoseIndex)[]? Show { get; init; }

        /// <summary>
        /// Scoring is all or nothing, 1 for the right index and 0 otherwise; an out-of-range pick
        /// scores 0.
        /// </summary>
        public double Score(int picked) => picked == Correct ? 1.0 : 0.0;
    }
}
