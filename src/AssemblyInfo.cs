using MelonLoader;

[assembly: MelonInfo(typeof(WAAMP.WaampMod), "WAAMP", "1.0.0", "WAAMP")]
