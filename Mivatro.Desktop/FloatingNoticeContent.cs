/*
 * Immutable data for a floating notice: its title, message, highlighted text, and labelled command
 * buttons.
 */
using System.Collections.Generic;
using System.Windows.Input;

namespace Mivatro.Desktop;

internal sealed record FloatingNoticeContent(
    string Title,
    string Message,
    string Highlight,
    IReadOnlyList<FloatingNoticeAction> Actions);

internal sealed record FloatingNoticeAction(string Text, ICommand Command);
