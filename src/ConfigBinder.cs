using BepInEx.Configuration;

namespace BurrowWolf
{
    // Central language switch. Translate() returns the string for the active
    // language.
    internal static class ConfigBinder
    {
        /// <summary>
        /// A compile-time constant, so each build uses one language throughout and Translate and
        /// Bind still take both strings.
        /// </summary>
        internal const bool EN = true;
        internal const bool BLIND = false;

        internal static string Translate(string es, string en)
        {
            return EN ? en : es;
        }

        // Spanish names in the public config file become English for English
        // builds, without losing the player's values.
        private static readonly System.Collections.Generic.Dictionary<string, string> Sections =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "Prueba", "Testing" },
                { "Aspecto", "Looks" },
                { "Aparicion", "Spawning" },
                { "Caza", "Hunting" },
                { "Estres", "Stress" },
                { "Depuracion", "Debug" },
                { "Sonido", "Sound" },
                { "Interno", "Internal" },
            };

        private static readonly System.Collections.Generic.Dictionary<string, string> Keys =
            new System.Collections.Generic.Dictionary<string, string>
            {
                { "ModoPrueba", "TestMode" }, { "DistanciaPrueba", "TestDistance" },
                { "ForzarVariante", "ForceVariant" }, { "Tamano", "Size" },
                { "LunasDesierto", "DesertMoons" }, { "Probabilidad", "Chance" },
                { "Sistema", "SpawnSystem" }, { "Rareza", "Rarity" },
                { "MaximoLobos", "MaxWolves" }, { "Lunas", "Moons" },
                { "RadioTerritorio", "TerritoryRadius" },
                { "RadioPeriferia", "PeripheryRadius" }, { "DistanciaNave", "ShipDistance" },
                { "VelocidadSubterranea", "UndergroundSpeed" },
                { "AlcanceSalto", "LeapRange" }, { "PreparacionSalto", "LeapWindup" },
                { "Dano", "Damage" }, { "Vida", "Health" },
                { "SegundosRetirada", "RetreatSeconds" },
                { "RecuperacionMin", "RecoverMin" }, { "RecuperacionMax", "RecoverMax" },
                { "RadioPercepcion", "PerceptionRadius" }, { "EscanerEnterrado", "ScanWhileBuried" },
                { "Multiplicador", "Multiplier" }, { "Recuperacion", "Recovery" },
                { "Lineas", "Lines" }, { "Volumen", "Volume" },
                { "DistanciaAullido", "HowlDistance" },
                { "ValoresActualizados", "DefaultsUpdated" }
            };

        // Every config binding goes through here: English builds get English
        // sections, keys and descriptions.
        internal static ConfigEntry<T> Bind<T>(ConfigFile c, string section, string key,
            T def, string descEs, string descEn)
        {
            string s;
            string oldSection = section, oldKey = key;
            // A section or key missing from these tables keeps the name it was passed with, so the
            // same call works for names with no English entry.
            if (EN && Sections.TryGetValue(section, out s)) section = s;
            string k;
            if (EN && Keys.TryGetValue(key, out k)) key = k;
            // BepInEx keeps a value already stored under this section and key; the default only
            // fills a missing entry.
            var entry = c.Bind(section, key, def, EN ? descEn : descEs);
            if (oldSection == section && oldKey == key) return entry;
            // A value stored under the Spanish names moves to the English entry, unless that entry
            // already holds a value of its own; the Spanish entry then leaves the file.
            var old = c.Bind(oldSection, oldKey, def, descEs);
            var same = System.Collections.Generic.EqualityComparer<T>.Default;
            if (!same.Equals(old.Value, def) && same.Equals(entry.Value, def)) entry.Value = old.Value;
            c.Remove(old.Definition);
            c.Save();
            return entry;
        }
    }
}
