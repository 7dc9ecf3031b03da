/*
 * Builds English and Russian lookup tables from one fixed three-column string catalog and hands
 * them to R2API's LanguageAPI. Install walks the catalog row by row, fills the evolution key into
 * the one passive description that holds a placeholder, and then registers the two dictionaries.
 * The key is read once per call, so the registered text shows whatever the plugin's EvolutionKey
 * held when Install ran.
 */
using System;
using System.Collections.Generic;
using R2API;

namespace KaisaRoR2
{
    /// <summary>Player-facing Kai'Sa text and skin names registered with
    /// R2API.LanguageAPI.</summary>
    public static class KaisaLocalization
    {
        /// <summary>
        /// Each row is token, English text, Russian text, in that column order, and Install reads
        /// the columns by those positions. Skin names repeat the English text in the Russian column
        /// so that the Russian table still holds every token. Tokens must be unique, because a
        /// repeated token makes Install throw partway through.
        /// </summary>
        static readonly string[,] catalog =
        {
            {"KAISA_NAME","Kai’Sa","Кай’Са"},
            {"KAISA_SUBTITLE","Daughter of the Void","Дочь Бездны"},
            {"KAISA_DESCRIPTION","A Void hunter who strikes with plasma and swiftly repositions.\n\nThe <style=cIsDamage>fifth Plasma mark</style> detonates. <style=cIsUtility>Second Skin</style> unlocks evolution, while <style=cIsUtility>Void Hunger</style> grants power with every kill at the cost of health.","Охотница Бездны. Поражает врагов плазмой и стремительно меняет позицию.\n\n<style=cIsDamage>Пятая метка плазмы</style> взрывается. <style=cIsUtility>Вторая кожа</style> открывает эволюцию, а <style=cIsUtility>Голод Бездны</style> даёт силу за каждое убийство ценой здоровья."},
            {"KAISA_OUTRO","…and so she left, to continue the hunt.","…и она ушла, чтобы продолжить охоту."},
            {"KAISA_PRIMARY","Living Weapon","Живое оружие"},
            {"KAISA_PRIMARY_DESC","Fire a plasma shot that applies a Plasma mark.","Выстрел плазмой, накладывающий метку плазмы."},
            {"KAISA_Q","Icathian Rain","Икатианский дождь"},
            {"KAISA_Q_DESC","Distribute 6 missiles evenly among nearby visible enemies; 10 while evolved. Each volley applies one Plasma mark per target. Deal 25% more damage if there is only one target.","6 ракет поровну распределяются между видимыми врагами вокруг Кай’Сы; в эволюции — 10. Одна метка плазмы на цель за залп. Если цель одна — на 25% больше урона."},
            {"KAISA_PLASMA_Q","Plasma Fission","Плазменный раскол"},
            {"KAISA_PLASMA_Q_DESC","Fire a shot that explodes in a 5 m radius, dealing <style=cIsDamage>280% damage and applying 2 Plasma marks</style>. 4 shards strike enemies behind the impact for <style=cIsDamage>80% damage and 1 mark</style>. Releases 6 shards while evolved.","Выстрел взрывается в радиусе 5 м: <style=cIsDamage>280% урона и 2 метки плазмы</style>. 4 осколка поражают врагов позади: <style=cIsDamage>80% урона и 1 метка</style>. В эволюции — 6 осколков."},
            {"KAISA_E","Supercharge","Сверхзаряд"},
            {"KAISA_E_DESC","Gain movement speed, then attack speed. You can fire while moving faster.","Ускорение передвижения, затем скорости атаки. Во время ускорения можно стрелять."},
            {"KAISA_R","Killer Instinct","Инстинкт убийцы"},
            {"KAISA_R_DESC","Dash 28 metres in your movement direction and gain temporary barrier. With no movement input, dash towards your aim, including upwards.","Скачок на 28 метров по направлению движения и временный барьер. Без клавиш движения — по прицелу, в том числе вверх."},
            {"KAISA_PASSIVE","Second Skin","Вторая кожа"},
            {"KAISA_PASSIVE_DESC","Five Plasma marks cause a detonation. Kills charge evolution: 4% for a normal enemy, 8% for an elite and 20% for a boss. At 100%, press {0} to evolve.","Пять меток плазмы вызывают взрыв. Убийства заряжают эволюцию: 4% за обычного врага, 8% за элитного, 20% за босса. При 100% нажмите {0} для эволюции."},
            {"KAISA_PASSIVE_SLOT","Passive","Пассивное умение"},
            {"KAISA_HUNGER","Void Hunger","Голод Бездны"},
            {"KAISA_HUNGER_DESC","<color=#CE9BFF><i>The second skin demands sacrifice. Each offering feeds its hunger and makes Kai’Sa stronger.</i></color>\n\n<style=cIsUtility>Replaces evolution.</style> Five Plasma marks still cause a detonation.\nEach kill <style=cIsHealing>heals 5% of maximum health</style> and grants <style=cIsDamage>1% attack speed</style> for the rest of the run.\nLose <style=cIsHealth>0.5% of maximum health per second</style>, plus <style=cIsHealth>0.5% per second for every 100 kills</style>, stopping at 1 HP. No natural health regeneration.","<color=#CE9BFF><i>Вторая кожа требует жертв. Каждая утоляет её голод и делает Кай’Су сильнее.</i></color>\n\n<style=cIsUtility>Заменяет эволюцию.</style> Пять меток плазмы по-прежнему вызывают взрыв.\nКаждое убийство <style=cIsHealing>восстанавливает 5% максимального здоровья</style> и даёт <style=cIsDamage>1% скорости атаки</style> до конца забега.\nЦена: <style=cIsHealth>−0,5% максимального здоровья в секунду</style> и ещё <style=cIsHealth>−0,5% в секунду за каждые 100 убийств</style>, но не ниже 1 HP. Врождённой регенерации нет."},
            {"KAISA_SKIN_BULLET","Bullet Angel Kai’Sa","Bullet Angel Kai’Sa"},
            {"KAISA_SKIN_LAGOON","Lagoon Dragon Kai’Sa","Lagoon Dragon Kai’Sa"},
            {"KAISA_SKIN_KDA","K/DA Kai’Sa","K/DA Kai’Sa"},
            {"KAISA_SKIN_KDA_ALL_OUT_PRESTIGE","Prestige K/DA Kai’Sa","Prestige K/DA Kai’Sa"},
            {"KAISA_SKIN_IG","iG Kai’Sa","iG Kai’Sa"},
            {"KAISA_SKIN_ARCADE","Arcade Kai’Sa","Arcade Kai’Sa"},
            {"KAISA_SKIN_KDA_ALL_OUT","K/DA ALL OUT Kai’Sa","K/DA ALL OUT Kai’Sa"},
            {"KAISA_SKIN_PRESTIGE_KDA_ALL_OUT","Prestige K/DA ALL OUT Kai’Sa","Prestige K/DA ALL OUT Kai’Sa"},
            {"KAISA_SKIN_KDA_PRESTIGE_2022","Prestige K/DA Kai’Sa (2022)","Prestige K/DA Kai’Sa (2022)"},
            {"KAISA_SKIN_STAR_GUARDIAN","Star Guardian Kai’Sa","Star Guardian Kai’Sa"},
            {"KAISA_SKIN_INKSHADOW","Inkshadow Kai’Sa","Inkshadow Kai’Sa"},
            {"KAISA_SKIN_HEAVENSCALE","Heavenscale Kai’Sa","Heavenscale Kai’Sa"},
            {"KAISA_SKIN_DARK_STAR","Dark Star Kai’Sa","Dark Star Kai’Sa"},
            {"KAISA_SKIN_RISEN_LEGEND","Risen Legend Kai’Sa","Risen Legend Kai’Sa"},
            {"KAISA_SKIN_IMMORTALIZED_LEGEND","Immortalized Legend Kai’Sa","Immortalized Legend Kai’Sa"}
        };
        /// <summary>Register every display string as English and Russian.
        /// English is registered both as the default and for "en".</summary>
        public static void Install()
        {
            // Ordinal comparison matches tokens exactly, with case and culture ignored, so two
            // tokens that differ only in case stay separate entries.
            var english = new Dictionary<string, string>(StringComparer.Ordinal);
            var russian = new Dictionary<string, string>(StringComparer.Ordinal);
            // The key text is computed once before the loop. If EvolutionKey changes after
            // Install, the registered description keeps the old key until Install runs again.
            var key = KaisaPlugin.EvolutionKey.Value.ToString();
            // GetLength(0) is the row count, which is 36 for the catalog as written, so every row
            // is visited once.
            for (var row = 0; row < catalog.GetLength(0); row++)
            {
                // Columns 1 and 2 hold the English and Russian text for the token in column 0.
                var token = catalog[row, 0]; var en = catalog[row, 1]; var ru = catalog[row, 2];
                // Only this row goes through string.Format, because it is the only one written
                // with a {0} placeholder. For example, if the key's ToString gives "F", the
                // English text ends with "press F to evolve." Passing other rows through Format
                // would be fragile, since any literal brace in their text would make Format throw.
                if (token == "KAISA_PASSIVE_DESC") { en = string.Format(en, key); ru = string.Format(ru, key); }
                // Dictionary.Add throws on a duplicate token instead of overwriting it. That
                // happens before anything reaches LanguageAPI, so a catalog with a repeated token
                // registers nothing.
                english.Add(token, en); russian.Add(token, ru);
            }
            // All rows are added before any registration, so each LanguageAPI call receives the
            // complete table.
            LanguageAPI.Add(english);
            // The same English dictionary instance is passed a second time, tagged for the "en"
            // language.
            LanguageAPI.Add(english, "en");
            // The Russian table has exactly the same token set as the English one, because both
            // are filled in the same loop.
            LanguageAPI.Add(russian, "ru");
        }
    }
}
