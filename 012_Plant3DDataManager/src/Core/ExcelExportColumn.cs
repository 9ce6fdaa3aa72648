/*
 * Describes one export column: header, editable and hidden flags, and a function producing cell
 * text from an int.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Plant3DDataManager.Core;

public sealed record ExcelExportColumn(string Header, bool Editable, Func<int, string> ValueGetter, bool Hidden = false);
