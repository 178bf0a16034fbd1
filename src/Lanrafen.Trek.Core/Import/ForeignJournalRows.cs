/*
 * Declares three immutable records, each holding one row of migration history with a script or
 * change name and a hash or checksum.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Lanrafen.Trek.Core.Import;

public sealed record GrateScriptRun(string ScriptName, string TextHash, bool OneTime);
public sealed record SqitchChangeRow(string Change, string Project, string ScriptHash);
/// <summary>
/// Checksum is nullable, so a row can have no checksum value.
/// </summary>
public sealed record FlywayHistoryRow(int Rank, string Version, string Type, int? Checksum, bool Success, string Script);
