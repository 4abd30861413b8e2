using MelonLoader;

// The loader finds the mod through this.
[assembly: MelonInfo(typeof(TorriNo.GtaMod), "TorriNo", "1.0.0", "TorriNo")]
