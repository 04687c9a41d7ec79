/// <summary>
/// The tool group of this edition; Bridge.Dispatch serves the file tools only when it is "files"
/// or "all".
/// </summary>
internal static class Edition { public static readonly string Group="files"; }
