/*
 * Declares the panel's display states and the record it shows: a state, text, text and dot colours
 * as hex strings, and a detail line.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using IOPath = System.IO.Path;

namespace CaldeVio;

public enum LivePrinterState { StatusUnavailable, Waiting, Printing, Incomplete, Pass, Error, Ready, Spooling, NoPrinter, FileOutput }

public sealed record LivePrinterStatus(
    LivePrinterState State,
    string Text,
    string ForegroundHex,
    string DotHex,
    string Detail);
