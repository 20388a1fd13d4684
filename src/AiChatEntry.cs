/*
 * Defines an immutable record that holds one chat entry's time, role and message text.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Windows;
using dorvonix.Services;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;

namespace dorvonix;

public sealed record AiChatEntry(string Time, string Role, string Text);
