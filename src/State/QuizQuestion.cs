/*
 * Defines a positional record holding question text, four options and the correct answer.
 */
namespace WelneLia.Core.State;

public record QuizQuestion(string Text, string A, string B, string C, string D, string Correct);
