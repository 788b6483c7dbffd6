// How much of an enhanced-item group works in host-only mode: Partial keeps the toggle and the listed
// settings, FullOnly keeps nothing, Shared keeps everything.
internal enum Compatibility { Partial, FullOnly, Shared }
