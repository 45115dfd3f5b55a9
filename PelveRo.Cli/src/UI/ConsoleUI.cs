/*
 * Static helpers over Spectre.Console that draw tables, key/value grids, panels, rules and
 * coloured status lines, and wrap text, secret, confirm and selection prompts plus a spinner
 * around work. Only the four status-line helpers and DisplayJson escape their text. Headers, keys,
 * values, titles, prompts and panel content are inserted as Spectre markup, so callers must escape
 * any text that may contain square brackets. The methods keep no state and write straight to the console.
 */
using Spectre.Console;
using System.Text.Json;

namespace PelveRo.Cli.UI;

public static class ConsoleUI
{
    /// <summary>
    /// Columns appear in the order given, and each selector runs once per item. So 3 items and 2
    /// columns give 3 rows of 2 cells, and no items leaves a table with only headers.
    /// </summary>
    public static void DisplayTable<T>(IEnumerable<T> items, params (string header, Func<T, string> selector)[] columns)
    {
        var table = new Table();
        table.Border(TableBorder.Rounded);

        // Add columns
        foreach (var (header, _) in columns)
        {
            table.AddColumn($"[bold]{header}[/]");
        }

        // Add rows
        foreach (var item in items)
        {
            var values = columns.Select(c => c.selector(item)).ToArray();
            table.AddRow(values);
        }

        AnsiConsole.Write(table);
    }

    /// <summary>
    /// Headers are hidden and both columns are untitled, so the output reads as bold keys beside
    /// their values, one row per pair in the order given.
    /// </summary>
    public static void DisplayKeyValue(params (string key, string value)[] items)
    {
        var table = new Table();
        table.Border(TableBorder.Rounded);
        table.HideHeaders();
        table.AddColumn("");
        table.AddColumn("");

        foreach (var (key, value) in items)
        {
            table.AddRow($"[bold]{key}[/]", value);
        }

        AnsiConsole.Write(table);
    }

    /// <summary>
    /// The message is escaped, so it prints literally inside the coloured markup; the next three
    /// helpers follow the same pattern.
    /// </summary>
    public static void DisplaySuccess(string message)
    {
        AnsiConsole.MarkupLine($"[green]:check_mark: {message.EscapeMarkup()}[/]");
    }

    public static void DisplayError(string message)
    {
        AnsiConsole.MarkupLine($"[red]:cross_mark: Error: {message.EscapeMarkup()}[/]");
    }

    public static void DisplayWarning(string message)
    {
        AnsiConsole.MarkupLine($"[yellow]:warning: Warning: {message.EscapeMarkup()}[/]");
    }

    public static void DisplayInfo(string message)
    {
        AnsiConsole.MarkupLine($"[blue]:information: {message.EscapeMarkup()}[/]");
    }

    /// <summary>
    /// Typed characters are masked on screen; the returned string is the unmasked input.
    /// </summary>
    public static string PromptSecret(string prompt)
    {
        return AnsiConsole.Prompt(new TextPrompt<string>($"[yellow]{prompt}:[/]")
            .PromptStyle("red")
            .Secret());
    }

    /// <summary>
    /// The default is set only for a non-empty value. With it, pressing Enter returns the default;
    /// without it, the prompt keeps asking until text is entered.
    /// </summary>
    public static string PromptText(string prompt, string? defaultValue = null)
    {
        var textPrompt = new TextPrompt<string>($"[yellow]{prompt}:[/]");
        
        if (!string.IsNullOrEmpty(defaultValue))
        {
            textPrompt.DefaultValue(defaultValue);
        }

        return AnsiConsole.Prompt(textPrompt);
    }

    /// <summary>
    /// AllowEmpty lets Enter with no input return an empty string.
    /// </summary>
    public static string PromptTextOptional(string prompt)
    {
        return AnsiConsole.Prompt(new TextPrompt<string>($"[yellow]{prompt}:[/]")
            .AllowEmpty());
    }

    public static bool PromptConfirm(string prompt, bool defaultValue = false)
    {
        return AnsiConsole.Confirm($"[yellow]{prompt}[/]", defaultValue);
    }

    /// <summary>
    /// The status context is ignored, so the spinner shows the description unchanged until the
    /// action returns.
    /// </summary>
    public static void ShowProgress(string description, Action action)
    {
        AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .Start(description, ctx => action());
    }

    public static async Task ShowProgressAsync(string description, Func<Task> action)
    {
        await AnsiConsole.Status()
            .Spinner(Spinner.Known.Dots)
            .StartAsync(description, async ctx => await action());
    }

    public static void DisplayPanel(string title, string content, Color? borderColor = null)
    {
        var panel = new Panel(content)
        {
            Header = new PanelHeader(title),
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(borderColor ?? Color.Blue)
        };

        AnsiConsole.Write(panel);
    }

    public static void DisplayRule(string title)
    {
        var rule = new Rule($"[bold blue]{title}[/]")
        {
            Style = Style.Parse("blue")
        };

        AnsiConsole.Write(rule);
    }

    public static void DisplayJson(object obj)
    {
        // Indented so that nested objects show one property per line inside the panel.
        var json = JsonSerializer.Serialize(obj, new JsonSerializerOptions { WriteIndented = true });
        var panel = new Panel(new Text(json))
        {
            Header = new PanelHeader("JSON Response"),
            Border = BoxBorder.Rounded
        };

        AnsiConsole.Write(panel);
    }

    /// <summary>
    /// displayFunc only sets the text shown for each choice; the chosen item itself is returned.
    /// </summary>
    public static T PromptSelection<T>(string prompt, IEnumerable<T> choices, Func<T, string> displayFunc)
    {
        return AnsiConsole.Prompt(
            new SelectionPrompt<T>()
                .Title($"[yellow]{prompt}[/]")
                .AddChoices(choices)
                .UseConverter(displayFunc));
    }

    public static void DisplayEmptyState(string message)
    {
        var panel = new Panel($"[dim]{message}[/]")
        {
            Border = BoxBorder.Rounded,
            BorderStyle = new Style(Color.Grey)
        };

        AnsiConsole.Write(panel);
    }

    public static void ClearConsole()
    {
        AnsiConsole.Clear();
    }

    public static void WriteBlankLine()
    {
        AnsiConsole.WriteLine();
    }
}
