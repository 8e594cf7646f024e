using System;

namespace MelmeTro.Support
{
    // Temporary, until the script engine (issue 5) lands: CacheConnection.ExecuteRequest runs an
    // embedded script through these two members, which that issue writes. Nothing is embedded, so
    // neither is reached; this file is deleted when that branch is merged.
    public class PendingScriptSettings { public bool Embedded; public string BaseDirectory; }

    public static class PendingScripts
    {
        public static PendingScriptSettings GetScriptSettings(this EngineState state) { return new PendingScriptSettings(); }

        public static void Run(this ScriptLoader loader, EngineState state) { throw new NotSupportedException("Scripts do not run yet."); }
    }
}
