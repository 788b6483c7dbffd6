// The mod preset buttons, in button order. Normal uses the embedded rule file; Light and Heavy scale from it.
internal enum ModPreset { Light, Normal, Heavy }
