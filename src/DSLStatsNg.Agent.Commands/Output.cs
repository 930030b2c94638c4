using Spectre.Console;

namespace DSLStatsNg.Agent.Commands;

/// <summary>
///     Console output of the commands. The text is printed as it is, never read as markup.
/// </summary>
public static class Output
{
    public static void Heading(string text)
    {
        AnsiConsole.WriteLine();
        AnsiConsole.MarkupLine($"[bold blue]{Markup.Escape(text)}[/]");
    }

    public static void Info(string text) => AnsiConsole.MarkupLine(Markup.Escape(text));

    public static void Success(string text) => AnsiConsole.MarkupLine($"[green]{Markup.Escape(text)}[/]");

    public static void Warning(string text) => AnsiConsole.MarkupLine($"[yellow]{Markup.Escape(text)}[/]");

    public static void Error(string text) => AnsiConsole.MarkupLine($"[red]{Markup.Escape(text)}[/]");
}
