namespace SyleMex_webservice.Execution;

/// <summary>
/// Describes one program invocation (MSTB, subroutine, or macro call)
/// for the program animation.
/// </summary>
/// <param name="FileIndex">Index of the program file.</param>
/// <param name="Ordinal">Ordinal of the invocation.</param>
/// <param name="Trigger">The trigger text of the invocation.</param>
/// <param name="FirstSentenceIndex">First sentence inside the invocation.</param>
/// <param name="LastSentenceIndex">Last sentence inside the invocation.</param>
/// <param name="ExecutedLineCount">Number of program lines executed within the invocation.</param>
public record ProgramInvocationDto(
    int FileIndex,
    int Ordinal,
    string Trigger,
    int FirstSentenceIndex,
    int LastSentenceIndex,
    int ExecutedLineCount);

/// <summary>
/// Marks one executed program line with the sentence it belongs to and the
/// range of execution steps positioned at it.
/// </summary>
/// <param name="LineIndex">Index of the program line.</param>
/// <param name="SentenceIndex">Index of the sentence.</param>
/// <param name="StepFirst">First execution step at this line.</param>
/// <param name="StepLast">Last execution step at this line.</param>
public record ProgramLineMarkDto(
    int LineIndex,
    int SentenceIndex,
    int StepFirst,
    int StepLast);
