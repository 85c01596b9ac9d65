/*
 * Upgrades a game mod's data files to a newer folder layout, working on a copy of the mod folder.
 * SubMain checks the folder that holds mod.txt, CopyModFolder duplicates it into a sibling
 * "_upgraded" folder, and UpgradeMod rewrites every .txt file with regex substitutions for moved
 * paths and renamed constants. mod.txt is then parsed with the ObjectText library, and its Actions
 * lead to DoPartUpgrade, DoDoorUpgarde and DoShipUpgrade, which prefix IDs with the author ID and
 * restructure part components. The author and mod IDs are static fields filled from console input
 * first, and two sets stop a part or door from being upgraded twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Halfling.ObjectText;
using Halfling.Serialization.ObjectText;
using Microsoft.VisualBasic.FileIO;

namespace CosmoteerModUpgrader
{
    /// <summary>
    /// All state is static and is never reset, so the visited sets and IDs hold for exactly one run
    /// of the process in the order Main drives.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Shared serializer used for every typed read and write of ObjectText paths (ReadFromPath,
        /// ReadOptionalFromPath, WriteToPath) across the upgrade methods.
        /// </summary>
        static readonly ObjectTextSerializer s_ots = new ObjectTextSerializer(true);
        /// <summary>
        /// Holds PathWithFile keys of parts already upgraded; HashSet.Add returning false is how
        /// DoPartUpgrade spots a part reached a second time, which keeps an ID from being prefixed
        /// twice, e.g. "abc.abc.gun".
        /// </summary>
        static readonly HashSet<String> s_upgradedParts = new HashSet<String>();
        /// <summary>
        /// Plays the same role as s_upgradedParts, but for door nodes visited by DoDoorUpgarde;
        /// parts and doors are tracked separately.
        /// </summary>
        static readonly HashSet<String> s_upgradedDoors = new HashSet<String>();

        /// <summary>
        /// Filled from console input in SubMain before UpgradeMod runs; every new part, door and
        /// ship ID is built as s_authorID + "." + old ID.
        /// </summary>
        static String s_authorID;
        /// <summary>
        /// Used only when composing the mod's own ID in AddModID; part, door and ship IDs do not
        /// include it.
        /// </summary>
        static String s_modID;

        /// <summary>
        /// The work lives in SubMain so that its early returns on bad input still fall through to
        /// the key prompt at the end of this method.
        /// </summary>
        static void Main(String[] args)
        {
            Console.WriteLine("COSMOTEER MOD UPGRADER");
            Console.WriteLine("0.13.9 -> 0.14.0  (v2)");
            Console.WriteLine("-------------------------------");

            SubMain(args);

            // Waiting for a key keeps the console output, including any error SubMain wrote,
            // visible until the user dismisses it.
            Console.Write("Press any key to exit...");
            Console.ReadKey();
        }
        static void SubMain(String[] args)
        {
            // The folder path comes from the first command-line argument when one is given,
            // otherwise from an interactive prompt.
            String path;
            if (args.Length >= 1)
                path = args[0];
            else
            {
                Console.Write("Enter the the path of the folder containing your mod's mod.txt file: ");
                // Whitespace is trimmed, then surrounding double quotes, then whitespace again, so
                // a pasted value such as  "mods/my mod"  with quotes and padding becomes mods/my
                // mod.
                path = Console.ReadLine().Trim().Trim('"').Trim();
            }

            // Both checks run before anything is copied, so an invalid path leaves the file system
            // untouched.
            if (!Directory.Exists(path))
            {
                Console.Error.WriteLine("That directory does not exist!");
                return;
            }

            // Only the presence of mod.txt is checked here; its contents are first parsed in
            // UpgradeMod, after the text passes.
            String modFile = Path.Combine(path, "mod.txt");
            if (!File.Exists(modFile))
            {
                Console.Error.WriteLine("That directory does not contain a mod.txt file.");
                return;
            }

            // Copy the mod folder
            CopyModFolder(ref path, out modFile);

            // The IDs are asked for only after the copy succeeds; they are stored as typed,
            // without trimming or validation, in the static fields every later step reads.
            Console.Write("Enter an ID that uniquely identifies you as the author of the mod, such as your name or username (this will prevent conflicts with other mods that happen to use the same part IDs): ");
            s_authorID = Console.ReadLine();
            Console.Write("Enter an ID for the mod itself (do *not* include your author name in this ID; it will be automatically added): ");

            s_modID = Console.ReadLine();

            // modFile now points at mod.txt inside the copied folder, so all edits below apply to
            // the copy and never to the original mod.
            UpgradeMod(modFile);

            Console.WriteLine("Mod upgrade finished!");

        }

        /// <summary>
        /// Copies the mod folder to a sibling with an "_upgraded" suffix and redirects both
        /// parameters to the copy. Example: mods/mymod/ is trimmed to mods/mymod, giving folder
        /// name mymod, parent mods and target mods/mymod_upgraded; afterwards modPath is
        /// mods/mymod_upgraded and modFile is mods/mymod_upgraded/mod.txt.
        /// </summary>
        static void CopyModFolder(ref String modPath, out String modFile)
        {
            // Without removing a trailing separator, Path.GetFileName would yield no folder name
            // and the target would be named after nothing but the suffix.
            modPath = Path.TrimEndingDirectorySeparator(modPath);
            String modFolderName = Path.GetFileName(modPath);
            String modsPath = Path.GetDirectoryName(modPath);

            String folderName = modFolderName + "_upgraded";
            String upgradedPath = Path.Combine(modsPath, folderName);

            // An existing target is deleted recursively first, so each run starts from an
            // unmodified copy of the original and the copy is not mixed with files left over from
            // an earlier run.
            if (Directory.Exists(upgradedPath))
            {
                Console.WriteLine($"Deleting existing '{folderName}' directory...");
                Directory.Delete(upgradedPath, true);
            }

            Console.WriteLine($"Copying mod folder to '{upgradedPath}'...");
            // Copy it so we don't overwrite the old mod files.
            FileSystem.CopyDirectory(modPath, upgradedPath);

            // Rebinding the ref and out parameters is what makes SubMain's later steps operate on
            // the copy.
            modPath = upgradedPath;
            modFile = Path.Combine(modPath, "mod.txt");

        }

        /// <summary>
        /// Runs both text passes on every .txt file anywhere under the mod folder, then edits
        /// mod.txt as an ObjectText tree and saves it.
        /// </summary>
        static void UpgradeMod(String modFile)
        {
            // Do file path replacements
            foreach (String file in Directory.GetFiles(Path.GetDirectoryName(modFile), "*.txt", System.IO.SearchOption.AllDirectories))
            {
                // The path pass runs before the constant pass; each one reads the file, rewrites
                // it and writes it back, so the constant pass works on the path pass's output.
                DoFilePathReplacements(file);
                DoConstReplacements(file);
            }

            // mod.txt is loaded only after the text passes, so the tree is built from the
            // rewritten text, which Save then writes back with the ID and action changes added.
            OTFile modTxt = new OTFile(modFile);

            // The ID is set before the actions are upgraded, and both changes are written together
            // by the single Save call below.
            AddModID(modTxt);

            DoModActionUpgrades(modTxt);

            modTxt.Save();
        }

        /// <summary>
        /// Rewrites file references in one text file from the old folder layout to the new one. It
        /// runs a fixed, ordered list of case-insensitive regex replacements over the whole text
        /// and writes the result back. Later rules see the output of earlier ones, so several of
        /// them are written against folders that earlier rules have already renamed.
        /// </summary>
        static void DoFilePathReplacements(String modFile)
        {
            Console.WriteLine($"Doing file path replacements in '{modFile}'...");

            String fileText = File.ReadAllText(modFile);

            // Replaces text only where it appears as a data path: right after "./Data/", or right
            // after a "<" that follows "=" with optional whitespace and an optional opening quote.
            // In literal mode the text is escaped; in regex mode it is used as given.
            void _Replace(String text, String withText, Boolean isRegex)
            {
                String regexText = isRegex ? text : Regex.Escape(text);
                // Each "/" in the pattern accepts either "/" or "\", so paths written with
                // backslashes are matched too, while the replacement always uses forward slashes.
                // The group is non-capturing, so group numbers stay fixed.
                regexText = regexText.Replace("/", @"(?:/|\\)");

                // Group 1 captures the prefix and is written back through $1, so any capture group
                // in a regex-mode pattern is numbered from 2. Example: Texture =
                // "<Ships/Common/ftl.png>" matches with $1 = = "< and becomes Texture =
                // "<ships/common/ftl_jump.png>".
                regexText = @"(\./Data/|\=\s*""?\<)" + regexText;

                // A word boundary is appended only when the plain text ends in a letter, digit or
                // underscore, so "Ships/Terran" does not match inside a longer name such as
                // "Ships/TerranX", while rules ending in "/" match any folder that follows. In
                // regex mode the check looks at the last pattern character, which for the image
                // rules is the "g" of "png".
                if (Char.IsLetterOrDigit(text[text.Length - 1]) || text[text.Length - 1] == '_')
                    regexText += @"\b";
                // IgnoreCase lets rules written with the old capitalisation still match text that
                // an earlier rule has already lowercased.
                Regex regex = new Regex(regexText, RegexOptions.IgnoreCase);
                // Regex.Replace substitutes every match in the text at once, keeping each captured
                // prefix through $1.
                fileText = regex.Replace(fileText, "$1" + withText);
            }
            // Renames a part folder in two ordered steps: first the folder itself, then the part's
            // main .txt file inside the already renamed folder. Example for big_cannon:
            // ships/terran/big_cannon/big_cannon.txt becomes
            // ships/terran/cannon_large/big_cannon.txt, and then
            // ships/terran/cannon_large/cannon_large.txt.
            void _ReplacePart(String oldID, String newID)
            {
                _Replace($"ships/terran/{oldID}/", $"ships/terran/{newID}/", false);
                _Replace($"ships/terran/{newID}/{oldID}.txt", $"ships/terran/{newID}/{newID}.txt", false);
            }

            // File system paths

            _Replace(@"Bounty Mode/bounty mode.txt", @"modes/singleplayer/bounty/bounty.txt", false);

            // The terran ships folder is lowercased before the per-part and per-file rules below
            // run; thanks to IgnoreCase those rules match either way, and the trailing word
            // boundary keeps this rule off longer folder names.
            _Replace(@"Ships/Terran", @"ships/terran", false);

            // These three rules move whole particle folders, so every file reference under them is
            // redirected by its prefix.
            _Replace(@"Effects/Particles/Misc", @"common_effects/particles", false);
            _Replace(@"Effects/Particles/Dead", @"crew/particles", false);
            _Replace(@"Effects/Particles/Fire", @"fire/particles", false);

            _Replace(@"Gui/editor groups.txt", @"gui/game/designer/editor_groups.txt", false);
            _Replace(@"Gui/indicators.txt", @"gui/game/indicators/indicators.txt", false);

            _Replace(@"Ships/base ship.txt", @"ships/base_ship.txt", false);
            _Replace(@"Ships/base part.txt", @"ships/base_part.txt", false);

            // The wedge L and R files are renamed before the _ReplacePart calls; the later
            // armor2_wedge folder rule then finds nothing left to change, and the main-file rule
            // only targets a file named after its folder.
            _Replace(@"Ships/Terran/armor2_wedge/armor2_wedge_L.txt", @"ships/terran/armor_1x2_wedge/armor_1x2_wedge_L.txt", false);
            _Replace(@"Ships/Terran/armor2_wedge/armor2_wedge_R.txt", @"ships/terran/armor_1x2_wedge/armor_1x2_wedge_R.txt", false);

            _Replace(@"Ships/Terran/structure2_wedge/structure2_wedge_L.txt", @"ships/terran/structure_1x2_wedge/structure_1x2_wedge_L.txt", false);
            _Replace(@"Ships/Terran/structure2_wedge/structure2_wedge_R.txt", @"ships/terran/structure_1x2_wedge/structure_1x2_wedge_R.txt", false);

            // Roof textures and decals leave the ships folder entirely and move to top-level
            // folders.
            _Replace(@"Ships/Terran/Roof Textures", @"roof_textures", false);
            _Replace(@"Ships/Terran/Roof Decals", @"roof_decals", false);

            _Replace(@"Ships/Common/parts ghost.shader", @"ships/common/parts_ghost.shader", false);
            _Replace(@"Ships/Common/roof colored.shader", @"ships/common/roof_colored.shader", false);
            _Replace(@"Ships/Common/roof uncolored.shader", @"ships/common/roof_uncolored.shader", false);
            _Replace(@"Ships/Common/warp.shader", @"ships/common/ftl_distortion.shader", false);
            _Replace(@"Ships/Common/ftl.png", @"ships/common/ftl_jump.png", false);
            _Replace(@"Ships/Common/warpfield.png", @"ships/common/ftl_distortion.png", false);

            _Replace(@"Gui/indicator_background.png", @"gui/game/indicators/indicator_background.png", false);

            // armor2_wedge is listed before armor2, but the folder rule ends in "/", so
            // "ships/terran/armor2/" cannot match the wedge folder in either order.
            _ReplacePart("armor2_wedge",        "armor_1x2_wedge");
            _ReplacePart("armor2",              "armor_2x1");
            _ReplacePart("big_cannon",          "cannon_large");
            _ReplacePart("med_cannon",          "cannon_med");
            _ReplacePart("cockpit",             "control_room_small");
            _ReplacePart("quarters",            "crew_quarters_med");
            _ReplacePart("bunk",                "crew_quarters_small");
            _ReplacePart("electro_bolt",        "electro_bolter");
            _ReplacePart("ion_beam",            "ion_beam_emitter");
            _ReplacePart("small_laser",         "laser_blaster");
            _ReplacePart("reactor",             "reactor_small");
            _ReplacePart("shield_generator",    "shield_gen_small");
            _ReplacePart("structure2_wedge",    "structure_1x2_wedge");
            _ReplacePart("big_thruster",        "thruster_large");
            _ReplacePart("med_thruster",        "thruster_med");
            _ReplacePart("small_thruster",      "thruster_small");

            // These sound rules are written against the new part folder names, so they only match
            // after the _ReplacePart calls above have renamed the folders in the same text.
            _Replace("ships/terran/cannon_large/big_cannon_fire.wav", "ships/terran/cannon_large/shoot.wav", false);
            _Replace("ships/terran/cannon_med/med_cannon_fire.wav", "ships/terran/cannon_med/shoot.wav", false);
            _Replace("ships/terran/control_room_small/cockpit_operating.wav", "ships/terran/control_room_small/operating.wav", false);
            _Replace("ships/terran/electro_bolter/electro_bolt_charge.wav", "ships/terran/electro_bolter/charge.wav", false);
            _Replace("ships/terran/electro_bolter/electro_bolt_fire.wav", "ships/terran/electro_bolter/shoot.wav", false);
            _Replace("ships/terran/ion_beam_emitter/ion_beam_operating.wav", "ships/terran/ion_beam_emitter/operating.wav", false);
            _Replace("ships/terran/laser_blaster/small_laser_charge.wav", "ships/terran/laser_blaster/charge.wav", false);
            _Replace("ships/terran/laser_blaster/small_laser_fire.wav", "ships/terran/laser_blaster/shoot.wav", false);
            _Replace("ships/terran/missile_launcher/missile_launch.wav", "ships/terran/missile_launcher/shoot.wav", false);
            _Replace("ships/terran/point_defense/point_defense_shoot.wav", "ships/terran/point_defense/shoot.wav", false);
            _Replace("ships/terran/reactor_small/reactor_operating.wav", "ships/terran/reactor_small/operating.wav", false);
            _Replace("ships/terran/sensor_array/radar_operating.wav", "ships/terran/sensor_array/operating.wav", false);
            _Replace("ships/terran/shield_gen_small/shield_activate.wav", "ships/terran/shield_gen_small/activate.wav", false);
            _Replace("ships/terran/shield_gen_small/shield_deactivate.wav", "ships/terran/shield_gen_small/deactivate.wav", false);

            // Projectile definitions and their assets move out of the weapon part folders into a
            // separate shots tree; like the sound rules, these patterns assume the part folders
            // are already renamed.
            _Replace("ships/terran/cannon_large/big_bullet.txt", "shots/bullet_large/bullet_large.txt", false);
            _Replace("ships/terran/cannon_large/big_bullet_hit.wav", "shots/bullet_large/hit.wav", false);
            _Replace("ships/terran/cannon_large/big_bullet_hit_structure.wav", "shots/bullet_large/hit_structure.wav", false);
            _Replace("ships/terran/cannon_med/med_bullet.txt", "shots/bullet_med/bullet_med.txt", false);
            _Replace("ships/terran/cannon_med/med bullet.png", "shots/bullet_med/bullet_med.png", false);
            _Replace("ships/terran/cannon_med/med_bullet_hit.wav", "shots/bullet_med/hit.wav", false);
            _Replace("ships/terran/cannon_med/med_bullet_hit_structure.wav", "shots/bullet_med/hit_structure.wav", false);
            _Replace("ships/terran/electro_bolter/bolt.png", "shots/electro_bolt/electro_bolt.png", false);
            _Replace("ships/terran/electro_bolter/electro_bolt_shot.txt", "shots/electro_bolt/electro_bolt.txt", false);
            _Replace("ships/terran/electro_bolter/electro_bolt_discharge.wav", "shots/electro_bolt/discharge.wav", false);
            _Replace("ships/terran/electro_bolter/electro_bolt_hit.wav", "shots/electro_bolt/hit.wav", false);
            _Replace("ships/terran/ion_beam_emitter/beam_base.png", "shots/ion_beam/beam_base.png", false);
            _Replace("ships/terran/ion_beam_emitter/beam.shader", "shots/ion_beam/beam.shader", false);
            _Replace("ships/terran/ion_beam_emitter/beam.wav", "shots/ion_beam/beam.wav", false);
            _Replace("ships/terran/ion_beam_emitter/emit.wav", "shots/ion_beam/emit.wav", false);
            _Replace("ships/terran/ion_beam_emitter/hit.wav", "shots/ion_beam/hit.wav", false);
            _Replace("ships/terran/laser_blaster/laser.png", "shots/laser_bolt/laser_bolt.png", false);
            _Replace("ships/terran/laser_blaster/small_laser_shot.txt", "shots/laser_bolt/laser_bolt.txt", false);
            _Replace("ships/terran/laser_blaster/small_laser_hit.wav", "shots/laser_bolt/hit.wav", false);
            _Replace("ships/terran/missile_launcher/missile.png", "shots/missile/missile.png", false);
            _Replace("ships/terran/missile_launcher/missile.txt", "shots/missile/missile.txt", false);
            _Replace("ships/terran/missile_launcher/missile_hit.wav", "shots/missile/hit.wav", false);
            _Replace("ships/terran/point_defense/point_defense_shot.txt", "shots/pd_shot/pd_shot.txt", false);
            _Replace("ships/terran/point_defense/point_defense_shot.png", "shots/pd_shot/pd_shot.png", false);

            // Loose effect sounds move into a sounds subfolder of the common effects folder.
            _Replace("Effects/empty_space.ogg", "common_effects/sounds/empty_space.ogg", false);
            _Replace("Effects/ammo_deliver.wav", "common_effects/sounds/ammo_deliver.wav", false);
            _Replace("Effects/ammo_load.wav", "common_effects/sounds/ammo_load.wav", false);
            _Replace("Effects/big_part_destroyed.wav", "common_effects/sounds/big_part_destroyed.wav", false);
            _Replace("Effects/huge_part_destroyed.wav", "common_effects/sounds/huge_part_destroyed.wav", false);
            _Replace("Effects/machines_off.wav", "common_effects/sounds/machines_off.wav", false);
            _Replace("Effects/machines_on.wav", "common_effects/sounds/machines_on.wav", false);
            _Replace("Effects/med_part_destroyed.wav", "common_effects/sounds/med_part_destroyed.wav", false);
            _Replace("Effects/missile_load.wav", "common_effects/sounds/missile_load.wav", false);
            _Replace("Effects/power_deliver.wav", "common_effects/sounds/power_deliver.wav", false);
            _Replace("Effects/power_off.wav", "common_effects/sounds/power_off.wav", false);
            _Replace("Effects/power_on.wav", "common_effects/sounds/power_on.wav", false);
            // Unlike the other effect sounds, the reactor destruction sound moves into the reactor
            // part's own folder.
            _Replace("Effects/reactor_destroyed.wav", "ships/terran/reactor_small/destroyed.wav", false);
            _Replace("Effects/small_part_destroyed.wav", "common_effects/sounds/small_part_destroyed.wav", false);
            _Replace("Effects/thruster_burst.wav", "common_effects/sounds/thruster_burst.wav", false);
            _Replace("Effects/thruster_operating.wav", "common_effects/sounds/thruster_operating.wav", false);
            _Replace("Effects/thruster_rumble.wav", "common_effects/sounds/thruster_rumble.wav", false);

            // The per-file particle rules send each texture and definition to the part or shot
            // that uses it, and rename it to match.
            _Replace("Effects/Particles/Cannons/big_bullet_hit.png", "shots/bullet_large/particles/bullet_hit_large.png", false);
            _Replace("Effects/Particles/Cannons/big_cannon_shoot.png", "ships/terran/cannon_large/particles/cannon_shoot_large.png", false);
            _Replace("Effects/Particles/Cannons/med_bullet_hit.png", "shots/bullet_med/particles/bullet_hit_med.png", false);
            _Replace("Effects/Particles/Cannons/med_cannon_shoot.png", "ships/terran/cannon_med/particles/cannon_shoot_med.png", false);
            _Replace("Effects/Particles/Cannons/big_bullet_flash.txt", "shots/bullet_large/particles/bullet_flash_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_bullet_hit.txt", "shots/bullet_large/particles/bullet_hit_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_bullet_hit_struct.txt", "shots/bullet_large/particles/bullet_hit_struct_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_bullet_penetrate.txt", "shots/bullet_large/particles/bullet_penetrate_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_bullet_smoke.txt", "shots/bullet_large/particles/bullet_smoke_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_bullet_trail.txt", "shots/bullet_large/particles/bullet_trail_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_cannon_shoot.txt", "ships/terran/cannon_large/particles/cannon_shoot_large.txt", false);
            _Replace("Effects/Particles/Cannons/big_cannon_smoke.txt", "ships/terran/cannon_large/particles/cannon_smoke_large.txt", false);
            _Replace("Effects/Particles/Cannons/bullet_trail_def.txt", "common_effects/particles/bullet_trail_def.txt", false);
            _Replace("Effects/Particles/Cannons/med_bullet_flash.txt", "shots/bullet_med/particles/bullet_flash_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_bullet_hit.txt", "shots/bullet_med/particles/bullet_hit_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_bullet_hit_struct.txt", "shots/bullet_med/particles/bullet_hit_struct_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_bullet_penetrate.txt", "shots/bullet_med/particles/bullet_penetrate_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_bullet_smoke.txt", "shots/bullet_med/particles/bullet_smoke_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_bullet_trail.txt", "shots/bullet_med/particles/bullet_trail_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_cannon_shoot.txt", "ships/terran/cannon_med/particles/cannon_shoot_med.txt", false);
            _Replace("Effects/Particles/Cannons/med_cannon_smoke.txt", "ships/terran/cannon_med/particles/cannon_smoke_med.txt", false);
            _Replace("Effects/Particles/Defenses/point_defense_shoot.png", "ships/terran/point_defense/particles/point_defense_shoot.png", false);
            _Replace("Effects/Particles/Defenses/point_defense_shoot.txt", "ships/terran/point_defense/particles/point_defense_shoot.txt", false);
            // The clink texture moves to the point-defense shot's folder, while the shoot effect
            // stays with the turret part.
            _Replace("Effects/Particles/Defenses/point_defense_clink.png", "shots/pd_shot/particles/pd_shot_clink.png", false);
            _Replace("Effects/Particles/Electro/electro_bolt_discharge.png", "shots/electro_bolt/particles/electro_bolt_discharge.png", false);
            _Replace("Effects/Particles/Electro/electro_bolt_hit.png", "shots/electro_bolt/particles/electro_bolt_hit.png", false);
            _Replace("Effects/Particles/Electro/electro_bolt_shoot.png", "ships/terran/electro_bolter/particles/electro_bolter_shoot.png", false);
            _Replace("Effects/Particles/Electro/electro_bolt_discharge.txt", "shots/electro_bolt/particles/electro_bolt_discharge.txt", false);
            _Replace("Effects/Particles/Electro/electro_bolt_flash.txt", "shots/electro_bolt/particles/electro_bolt_flash.txt", false);
            _Replace("Effects/Particles/Electro/electro_bolt_hit.txt", "shots/electro_bolt/particles/electro_bolt_hit.txt", false);
            _Replace("Effects/Particles/Electro/electro_bolt_hit_struct.txt", "shots/electro_bolt/particles/electro_bolt_hit_struct.txt", false);
            _Replace("Effects/Particles/Electro/electro_bolt_shot_glow.txt", "shots/electro_bolt/particles/electro_bolt_shot_glow.txt", false);
            _Replace("Effects/Particles/Electro/electro_bolt_sparks.txt", "shots/electro_bolt/particles/electro_bolt_sparks.txt", false);
            _Replace("Effects/Particles/Electro/electro_bolt_shoot.txt", "ships/terran/electro_bolter/particles/electro_bolter_shoot.txt", false);
            _Replace("Effects/Particles/Explosions/reactor_explode.png", "ships/terran/reactor_small/particles/reactor_explode.png", false);
            _Replace("Effects/Particles/Explosions/explosive_charge_shockwave.txt", "ships/terran/explosive_charge/particles/explosive_charge_shockwave.txt", false);
            _Replace("Effects/Particles/Explosions/reactor_explode.txt", "ships/terran/reactor_small/particles/reactor_explode.txt", false);
            _Replace("Effects/Particles/Explosions/reactor_explode_flash.txt", "ships/terran/reactor_small/particles/reactor_explode_flash.txt", false);
            _Replace("Effects/Particles/Explosions/reactor_shockwave.txt", "ships/terran/reactor_small/particles/reactor_shockwave.txt", false);
            // This catch-all for the explosions folder comes after the reactor and
            // explosive-charge explosion files, which earlier rules have already moved to part
            // folders; it then redirects every remaining explosion file by prefix.
            _Replace(@"Effects/Particles/Explosions", @"common_effects/particles/explosions", false);
            _Replace("Effects/Particles/Lasers/ion_beam_emit_sparks.txt", "shots/ion_beam/particles/ion_beam_emit_sparks.txt", false);
            _Replace("Effects/Particles/Lasers/ion_beam_hit.png", "shots/ion_beam/particles/ion_beam_hit.png", false);
            _Replace("Effects/Particles/Lasers/ion_beam_hit.txt", "shots/ion_beam/particles/ion_beam_hit.txt", false);
            _Replace("Effects/Particles/Lasers/ion_beam_hit_flash.txt", "shots/ion_beam/particles/ion_beam_hit_flash.txt", false);
            _Replace("Effects/Particles/Lasers/ion_beam_hit_sparks.txt", "shots/ion_beam/particles/ion_beam_hit_sparks.txt", false);
            _Replace("Effects/Particles/Lasers/ion_beam_hit_struct.txt", "shots/ion_beam/particles/ion_beam_hit_struct.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_flash.txt", "shots/laser_bolt/particles/laser_bolt_flash.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_hit.png", "shots/laser_bolt/particles/laser_bolt_hit.png", false);
            _Replace("Effects/Particles/Lasers/small_laser_hit.txt", "shots/laser_bolt/particles/laser_bolt_hit.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_hit_struct.txt", "shots/laser_bolt/particles/laser_bolt_hit_struct.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_shot_glow.txt", "shots/laser_bolt/particles/laser_bolt_glow.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_sparks.txt", "shots/laser_bolt/particles/laser_bolt_sparks.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_shoot.txt", "ships/terran/laser_blaster/particles/laser_blaster_shoot.txt", false);
            _Replace("Effects/Particles/Lasers/small_laser_shoot.png", "ships/terran/laser_blaster/particles/laser_blaster_shoot.png", false);
            _Replace("Effects/Particles/Missiles/missile_flash.txt", "shots/missile/particles/missile_flash.txt", false);
            _Replace("Effects/Particles/Missiles/missile_hit.png", "shots/missile/particles/missile_hit.png", false);
            _Replace("Effects/Particles/Missiles/missile_hit.txt", "shots/missile/particles/missile_hit.txt", false);
            _Replace("Effects/Particles/Missiles/missile_shockwave.txt", "shots/missile/particles/missile_shockwave.txt", false);
            _Replace("Effects/Particles/Missiles/missile_smoke.txt", "shots/missile/particles/missile_smoke.txt", false);
            _Replace("Effects/Particles/Missiles/missile_thruster_glow.txt", "shots/missile/particles/missile_thruster_glow.txt", false);
            _Replace("Effects/Particles/Missiles/missile_thruster_trail.txt", "shots/missile/particles/missile_thruster_trail.txt", false);
            _Replace("Effects/Particles/Missiles/missile_shoot.txt", "ships/terran/missile_launcher/particles/missile_launcher_shoot.txt", false);
            _Replace("Effects/Particles/Missiles/missile_shoot.png", "ships/terran/missile_launcher/particles/missile_launcher_shoot.png", false);
            _Replace("Effects/Particles/Thrusters/big_thruster_glow.txt", "ships/terran/thruster_large/particles/thruster_glow_large.txt", false);
            _Replace("Effects/Particles/Thrusters/big_thruster_trail.txt", "ships/terran/thruster_large/particles/thruster_trail_large.txt", false);
            _Replace("Effects/Particles/Thrusters/med_thruster_glow.txt", "ships/terran/thruster_med/particles/thruster_glow_med.txt", false);
            _Replace("Effects/Particles/Thrusters/med_thruster_trail.txt", "ships/terran/thruster_med/particles/thruster_trail_med.txt", false);
            _Replace("Effects/Particles/Thrusters/small_thruster_glow.txt", "ships/terran/thruster_small/particles/thruster_glow_small.txt", false);
            _Replace("Effects/Particles/Thrusters/small_thruster_trail.txt", "ships/terran/thruster_small/particles/thruster_trail_small.txt", false);

            // The shared thruster and flame definitions go to the common particles folder rather
            // than to any single thruster.
            _Replace("Effects/Particles/Thrusters/thruster_glow_def.txt", "common_effects/particles/thruster_glow_def.txt", false);
            _Replace("Effects/Particles/Thrusters/thruster_trail_def.txt", "common_effects/particles/thruster_trail_def.txt", false);
            _Replace("Effects/Particles/Thrusters/flame.png", "common_effects/particles/flame.png", false);

            // In these regex-mode rules, (\w+) captures the part folder and is referenced as $2
            // because group 1 is the prefix added by _Replace. Example:
            // <Ships/Terran/reactor_small/batteries 3.png> becomes
            // <ships/terran/reactor_small/batteries3.png>. The escaped dot keeps "batteries 1"
            // from matching batteries 10.png.
            _Replace(@"Ships/Terran/(\w+)/batteries 0\.png", "ships/terran/$2/batteries0.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 1\.png", "ships/terran/$2/batteries1.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 2\.png", "ships/terran/$2/batteries2.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 3\.png", "ships/terran/$2/batteries3.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 4\.png", "ships/terran/$2/batteries4.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 5\.png", "ships/terran/$2/batteries5.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 6\.png", "ships/terran/$2/batteries6.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 7\.png", "ships/terran/$2/batteries7.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 8\.png", "ships/terran/$2/batteries8.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 9\.png", "ships/terran/$2/batteries9.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 10\.png", "ships/terran/$2/batteries10.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 11\.png", "ships/terran/$2/batteries11.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 12\.png", "ships/terran/$2/batteries12.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 13\.png", "ships/terran/$2/batteries13.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 14\.png", "ships/terran/$2/batteries14.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 15\.png", "ships/terran/$2/batteries15.png", true);
            _Replace(@"Ships/Terran/(\w+)/batteries 16\.png", "ships/terran/$2/batteries16.png", true);
            // The same scheme renames numbered doodad images: the space in the old file name
            // becomes an underscore.
            _Replace(@"Ships/Terran/(\w+)/doodads on1\.png", "ships/terran/$2/doodads_on1.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on2\.png", "ships/terran/$2/doodads_on2.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on3\.png", "ships/terran/$2/doodads_on3.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on4\.png", "ships/terran/$2/doodads_on4.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on5\.png", "ships/terran/$2/doodads_on5.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on6\.png", "ships/terran/$2/doodads_on6.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on7\.png", "ships/terran/$2/doodads_on7.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on8\.png", "ships/terran/$2/doodads_on8.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on9\.png", "ships/terran/$2/doodads_on9.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on10\.png", "ships/terran/$2/doodads_on10.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on11\.png", "ships/terran/$2/doodads_on11.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on12\.png", "ships/terran/$2/doodads_on12.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on13\.png", "ships/terran/$2/doodads_on13.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on14\.png", "ships/terran/$2/doodads_on14.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on15\.png", "ships/terran/$2/doodads_on15.png", true);
            _Replace(@"Ships/Terran/(\w+)/doodads on16\.png", "ships/terran/$2/doodads_on16.png", true);
            // The off state has no number and gets its own rule.
            _Replace(@"Ships/Terran/(\w+)/doodads off\.png", "ships/terran/$2/doodads_off.png", true);
            // The plain doodad rules above do not touch these files, because the segment after the
            // folder must begin with the file name itself, and here it begins with "turret".
            _Replace(@"Ships/Terran/(\w+)/turret doodads on1\.png", "ships/terran/$2/turret_doodads_on1.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on2\.png", "ships/terran/$2/turret_doodads_on2.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on3\.png", "ships/terran/$2/turret_doodads_on3.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on4\.png", "ships/terran/$2/turret_doodads_on4.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on5\.png", "ships/terran/$2/turret_doodads_on5.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on6\.png", "ships/terran/$2/turret_doodads_on6.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on7\.png", "ships/terran/$2/turret_doodads_on7.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on8\.png", "ships/terran/$2/turret_doodads_on8.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on9\.png", "ships/terran/$2/turret_doodads_on9.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on10\.png", "ships/terran/$2/turret_doodads_on10.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on11\.png", "ships/terran/$2/turret_doodads_on11.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on12\.png", "ships/terran/$2/turret_doodads_on12.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on13\.png", "ships/terran/$2/turret_doodads_on13.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on14\.png", "ships/terran/$2/turret_doodads_on14.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on15\.png", "ships/terran/$2/turret_doodads_on15.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads on16\.png", "ships/terran/$2/turret_doodads_on16.png", true);
            _Replace(@"Ships/Terran/(\w+)/turret doodads off\.png", "ships/terran/$2/turret_doodads_off.png", true);

            // In the damage overlay rules, $3 is the second captured word, the file stem before
            // the space. Example: <ships/terran/cannon_med/cannon_med damage_33.png> becomes
            // <ships/terran/cannon_med/cannon_med_damage_33.png>.
            _Replace(@"Ships/Terran/(\w+)/(\w+) damage_33\.png", "ships/terran/$2/$3_damage_33.png", true);
            _Replace(@"Ships/Terran/(\w+)/(\w+) damage_66\.png", "ships/terran/$2/$3_damage_66.png", true);

            // The file is rewritten in full even when no rule matched.
            File.WriteAllText(modFile, fileText);
        }

        /// <summary>
        /// Renames references to moved constants, priorities and localisation keys across one text
        /// file. The patterns are escaped literals matched case-insensitively anywhere in the text,
        /// not only after a path prefix.
        /// </summary>
        static void DoConstReplacements(String modFile)
        {
            Console.WriteLine($"Doing reference replacements in '{modFile}'...");

            String fileText = File.ReadAllText(modFile);

            // Word boundaries are added only at an end whose character is a letter, digit or
            // underscore. Most patterns start with "/" or a quote, so in practice only the
            // trailing boundary applies: "/COMMON_EFFECTS/Fire" then does not match
            // "/COMMON_EFFECTS/FireExtinguisher", because "Fire" is followed by another letter.
            void _Replace(String text, String withText)
            {
                // Escaping makes every pattern literal, so characters such as "<", "." and "/" in
                // these references carry no regex meaning.
                String regexText = Regex.Escape(text);
                if (Char.IsLetterOrDigit(text[0]) || text[0] == '_')
                    regexText = @"\b" + regexText;
                if (Char.IsLetterOrDigit(text[text.Length - 1]) || text[text.Length - 1] == '_')
                    regexText += @"\b";
                Regex regex = new Regex(regexText, RegexOptions.IgnoreCase);
                // Every occurrence in the text is replaced wherever it appears, since these
                // patterns have no path prefix.
                fileText = regex.Replace(fileText, withText);
            }
            // Maps the six old per-part priority constants to grouped ones under a shared class
            // name. Example: /TERRAN_PRIORITIES/Cockpit_FullCrew becomes
            // /PRIORITIES/ControlRoom_Crew/Full, and /TERRAN_PRIORITIES/Cockpit_LowConsume becomes
            // /PRIORITIES/ControlRoom_Supply/Low.
            void _ReplacePriorities(String oldPartName, String newClassName)
            {
                _Replace($"/TERRAN_PRIORITIES/{oldPartName}_FullCrew", $"/PRIORITIES/{newClassName}_Crew/Full");
                _Replace($"/TERRAN_PRIORITIES/{oldPartName}_AdditionalCrew", $"/PRIORITIES/{newClassName}_Crew/Additional");
                _Replace($"/TERRAN_PRIORITIES/{oldPartName}_FirstCrew", $"/PRIORITIES/{newClassName}_Crew/First");
                _Replace($"/TERRAN_PRIORITIES/{oldPartName}_EmptyConsume", $"/PRIORITIES/{newClassName}_Supply/Empty");
                _Replace($"/TERRAN_PRIORITIES/{oldPartName}_HighConsume", $"/PRIORITIES/{newClassName}_Supply/High");
                _Replace($"/TERRAN_PRIORITIES/{oldPartName}_LowConsume", $"/PRIORITIES/{newClassName}_Supply/Low");
            }
            // Localisation keys are matched with their quotes, so a key is replaced only when it
            // is the whole quoted string, and "Parts/Armor2" does not touch "Parts/Armor2Wedge".
            // The Icon and Desc variants are the same key with a suffix inside the quotes.
            void _ReplacePartKeyString(String oldKey, String newKey)
            {
                _Replace("\"" + oldKey + "\"", "\"" + newKey + "\"");
                _Replace("\"" + oldKey + "Icon\"",  "\"" + newKey + "Icon\"");
                _Replace("\"" + oldKey + "Desc\"", "\"" + newKey + "Desc\"");
            }

            // Reference constants

            _Replace("<Gui/game gui.txt>/PartToggles", "<gui/game/parts/part_toggles.txt>/PartToggles");

            // Order matters here: old /EFFECT_PREFABS/ references are first renamed to
            // /COMMON_EFFECTS/, and the next four rules then turn some of those into direct file
            // references. Example: /EFFECT_PREFABS/ReactorDestroyed becomes
            // /COMMON_EFFECTS/ReactorDestroyed, then
            // <./Data/ships/terran/reactor_small/reactor_small.txt>/Part/Components/DestroyedEffects/MediaEffects.
            _Replace("/EFFECT_PREFABS/", "/COMMON_EFFECTS/");
            _Replace("/SHAKES/Shake", "/BASE_SHAKE");
            _Replace("/COMMON_EFFECTS/ExplosiveChargeDestroyed", "<./Data/ships/terran/explosive_charge/explosive_charge.txt>/Part/Components/DestroyedEffects/MediaEffects");
            _Replace("/COMMON_EFFECTS/ReactorDestroyed", "<./Data/ships/terran/reactor_small/reactor_small.txt>/Part/Components/DestroyedEffects/MediaEffects");
            // The trailing word boundary keeps this rule off /COMMON_EFFECTS/FireExtinguisher,
            // which the next rule handles.
            _Replace("/COMMON_EFFECTS/Fire", "<./Data/fire/fire.txt>/FireEffects");
            _Replace("/COMMON_EFFECTS/FireExtinguisher", "<./Data/fire/fire.txt>/ExtingisherEffects");

            // AudioExterior is replaced before AudioExteriorDetail, but the word boundary keeps it
            // from matching the longer name.
            _Replace("/SOUNDS/AudioExterior", "/BASE_SOUNDS/AudioExterior");
            _Replace("/SOUNDS/AudioInterior", "/BASE_SOUNDS/AudioInterior");
            _Replace("/SOUNDS/AudioExteriorDetail", "/BASE_SOUNDS/AudioExteriorDetail");
            _Replace("/SOUNDS/Atmospheric", "/COMMON_SOUNDS/Atmospheric");
            _Replace("/SOUNDS/ThrusterBurst", "/COMMON_SOUNDS/ThrusterBurst");
            _Replace("/SOUNDS/ThrusterRumble", "/COMMON_SOUNDS/ThrusterRumble");
            _Replace("/SOUNDS/ThrusterHum", "/COMMON_SOUNDS/ThrusterHum");

            // Old particle constants become direct file references in the new layout, pointing at
            // the same files the path pass moved.
            _Replace("/PARTICLES/SmallThrusterTrail", "<./Data/ships/terran/thruster_small/particles/thruster_trail_small.txt>");
            _Replace("/PARTICLES/SmallThrusterGlow", "<./Data/ships/terran/thruster_small/particles/thruster_glow_small.txt>");
            _Replace("/PARTICLES/MedThrusterTrail", "<./Data/ships/terran/thruster_med/particles/thruster_trail_med.txt>");
            _Replace("/PARTICLES/MedThrusterGlow", "<./Data/ships/terran/thruster_med/particles/thruster_glow_med.txt>");
            _Replace("/PARTICLES/BigThrusterTrail", "<./Data/ships/terran/thruster_large/particles/thruster_trail_large.txt>");
            _Replace("/PARTICLES/BigThrusterGlow", "<./Data/ships/terran/thruster_large/particles/thruster_glow_large.txt>");
            _Replace("/PARTICLES/MedCannonShoot", "<./Data/ships/terran/cannon_med/particles/cannon_shoot_med.txt>");
            _Replace("/PARTICLES/MedCannonSmoke", "<./Data/ships/terran/cannon_med/particles/cannon_smoke_med.txt>");
            _Replace("/PARTICLES/MedBulletFlash", "<./Data/shots/bullet_med/particles/bullet_flash_med.txt>");
            // The HitStruct rules come before the plain Hit rules; with the trailing boundary,
            // either order would give the same result.
            _Replace("/PARTICLES/MedBulletHitStruct", "<./Data/shots/bullet_med/particles/bullet_hit_struct_med.txt>");
            _Replace("/PARTICLES/MedBulletHit", "<./Data/shots/bullet_med/particles/bullet_hit_med.txt>");
            _Replace("/PARTICLES/MedBulletPenetrate", "<./Data/shots/bullet_med/particles/bullet_penetrate_med.txt>");
            _Replace("/PARTICLES/MedBulletSmoke", "<./Data/shots/bullet_med/particles/bullet_smoke_med.txt>");
            _Replace("/PARTICLES/MedBulletTrail", "<./Data/shots/bullet_med/particles/bullet_trail_med.txt>");
            _Replace("/PARTICLES/BigCannonShoot", "<./Data/ships/terran/cannon_large/particles/cannon_shoot_large.txt>");
            _Replace("/PARTICLES/BigCannonSmoke", "<./Data/ships/terran/cannon_large/particles/cannon_smoke_large.txt>");
            _Replace("/PARTICLES/BigBulletFlash", "<./Data/shots/bullet_large/particles/bullet_flash_large.txt>");
            _Replace("/PARTICLES/BigBulletHitStruct", "<./Data/shots/bullet_large/particles/bullet_hit_struct_large.txt>");
            _Replace("/PARTICLES/BigBulletHit", "<./Data/shots/bullet_large/particles/bullet_hit_large.txt>");
            _Replace("/PARTICLES/BigBulletPenetrate", "<./Data/shots/bullet_large/particles/bullet_penetrate_large.txt>");
            _Replace("/PARTICLES/BigBulletSmoke", "<./Data/shots/bullet_large/particles/bullet_smoke_large.txt>");
            _Replace("/PARTICLES/BigBulletTrail", "<./Data/shots/bullet_large/particles/bullet_trail_large.txt>");
            _Replace("/PARTICLES/SmallLaserShoot", "<./Data/ships/terran/laser_blaster/particles/laser_blaster_shoot.txt>");
            _Replace("/PARTICLES/SmallLaserFlash", "<./Data/shots/laser_bolt/particles/laser_bolt_flash.txt>");
            _Replace("/PARTICLES/SmallLaserShotGlow", "<./Data/shots/laser_bolt/particles/laser_bolt_glow.txt>");
            _Replace("/PARTICLES/SmallLaserHitStruct", "<./Data/shots/laser_bolt/particles/laser_bolt_hit_struct.txt>");
            _Replace("/PARTICLES/SmallLaserHit", "<./Data/shots/laser_bolt/particles/laser_bolt_hit.txt>");
            _Replace("/PARTICLES/SmallLaserSparks", "<./Data/shots/laser_bolt/particles/laser_bolt_sparks.txt>");
            _Replace("/PARTICLES/ElectroBoltShoot", "<./Data/ships/terran/electro_bolter/particles/electro_bolter_shoot.txt>");
            _Replace("/PARTICLES/ElectroBoltDischarge", "<./Data/shots/electro_bolt/particles/electro_bolt_discharge.txt>");
            _Replace("/PARTICLES/ElectroBoltFlash", "<./Data/shots/electro_bolt/particles/electro_bolt_flash.txt>");
            _Replace("/PARTICLES/ElectroBoltHitStruct", "<./Data/shots/electro_bolt/particles/electro_bolt_hit_struct.txt>");
            _Replace("/PARTICLES/ElectroBoltHit", "<./Data/shots/electro_bolt/particles/electro_bolt_hit.txt>");
            _Replace("/PARTICLES/ElectroBoltShotGlow", "<./Data/shots/electro_bolt/particles/electro_bolt_shot_glow.txt>");
            _Replace("/PARTICLES/ElectroBoltSparks", "<./Data/shots/electro_bolt/particles/electro_bolt_sparks.txt>");
            _Replace("/PARTICLES/IonBeamEmitSparks", "<./Data/shots/ion_beam/particles/ion_beam_emit_sparks.txt>");
            _Replace("/PARTICLES/IonBeamHitFlash", "<./Data/shots/ion_beam/particles/ion_beam_hit_flash.txt>");
            _Replace("/PARTICLES/IonBeamHitSparks", "<./Data/shots/ion_beam/particles/ion_beam_hit_sparks.txt>");
            _Replace("/PARTICLES/IonBeamHitStruct", "<./Data/shots/ion_beam/particles/ion_beam_hit_struct.txt>");
            _Replace("/PARTICLES/IonBeamHit", "<./Data/shots/ion_beam/particles/ion_beam_hit.txt>");
            _Replace("/PARTICLES/MissileShoot", "<./Data/ships/terran/missile_launcher/particles/missile_launcher_shoot.txt>");
            _Replace("/PARTICLES/MissileFlash", "<./Data/shots/missile/particles/missile_flash.txt>");
            _Replace("/PARTICLES/MissileHit", "<./Data/shots/missile/particles/missile_hit.txt>");
            _Replace("/PARTICLES/MissileShockwave", "<./Data/shots/missile/particles/missile_shockwave.txt>");
            _Replace("/PARTICLES/MissileSmoke", "<./Data/shots/missile/particles/missile_smoke.txt>");
            _Replace("/PARTICLES/MissileThrusterGlow", "<./Data/shots/missile/particles/missile_thruster_glow.txt>");
            _Replace("/PARTICLES/MissileThrusterTrail", "<./Data/shots/missile/particles/missile_thruster_trail.txt>");
            _Replace("/PARTICLES/PointDefenseShoot", "<./Data/ships/terran/point_defense/particles/point_defense_shoot.txt>");
            // PointDefenseClink points at a .txt definition in the pd_shot particles folder, where
            // the path pass also moves the clink .png.
            _Replace("/PARTICLES/PointDefenseClink", "<./Data/shots/pd_shot/particles/pd_shot_clink.txt>");
            _Replace("/PARTICLES/StructExplode", "<./Data/common_effects/particles/explosions/struct_explode.txt>");
            _Replace("/PARTICLES/StructExplodeDebris", "<./Data/common_effects/particles/explosions/struct_explode_debris.txt>");
            _Replace("/PARTICLES/SmallPartExplode", "<./Data/common_effects/particles/explosions/small_part_explode.txt>");
            _Replace("/PARTICLES/SmallPartExplodeDry", "<./Data/common_effects/particles/explosions/small_part_explode_dry.txt>");
            _Replace("/PARTICLES/SmallPartExplodeFlash", "<./Data/common_effects/particles/explosions/small_part_explode_flash.txt>");
            _Replace("/PARTICLES/SmallPartExplodeDebris", "<./Data/common_effects/particles/explosions/small_part_explode_debris.txt>");
            _Replace("/PARTICLES/SmallPartExplodeSmoke", "<./Data/common_effects/particles/explosions/small_part_explode_smoke.txt>");
            _Replace("/PARTICLES/MedPartExplode", "<./Data/common_effects/particles/explosions/med_part_explode.txt>");
            _Replace("/PARTICLES/MedPartExplodeDry", "<./Data/common_effects/particles/explosions/med_part_explode_dry.txt>");
            _Replace("/PARTICLES/MedPartExplodeFlash", "<./Data/common_effects/particles/explosions/med_part_explode_flash.txt>");
            _Replace("/PARTICLES/MedPartExplodeDebris", "<./Data/common_effects/particles/explosions/med_part_explode_debris.txt>");
            _Replace("/PARTICLES/MedPartExplodeSmoke", "<./Data/common_effects/particles/explosions/med_part_explode_smoke.txt>");
            _Replace("/PARTICLES/BigPartExplode", "<./Data/common_effects/particles/explosions/big_part_explode.txt>");
            _Replace("/PARTICLES/BigPartExplodeFlash", "<./Data/common_effects/particles/explosions/big_part_explode_flash.txt>");
            _Replace("/PARTICLES/BigPartExplodeDebris", "<./Data/common_effects/particles/explosions/big_part_explode_debris.txt>");
            _Replace("/PARTICLES/BigPartExplodeSmoke", "<./Data/common_effects/particles/explosions/big_part_explode_smoke.txt>");
            _Replace("/PARTICLES/ExplosiveChargeShockwave", "<./Data/ships/terran/explosive_charge/particles/explosive_charge_shockwave.txt>");
            _Replace("/PARTICLES/ReactorExplode", "<./Data/ships/terran/reactor_small/particles/reactor_explode.txt>");
            _Replace("/PARTICLES/ReactorExplodeFlash", "<./Data/ships/terran/reactor_small/particles/reactor_explode_flash.txt>");
            _Replace("/PARTICLES/ReactorShockwave", "<./Data/ships/terran/reactor_small/particles/reactor_shockwave.txt>");
            // Crew death and fire particles move to the crew and fire folders, matching the folder
            // moves in the path pass.
            _Replace("/PARTICLES/Deadman", "<./Data/crew/particles/deadman.txt>");
            _Replace("/PARTICLES/FireDeath", "<./Data/crew/particles/fire_death.txt>");
            _Replace("/PARTICLES/FireSmoke", "<./Data/fire/particles/fire_smoke.txt>");
            _Replace("/PARTICLES/FireSparks", "<./Data/fire/particles/fire_sparks.txt>");
            _Replace("/PARTICLES/FireExtinguisher", "<./Data/fire/particles/fire_extinguisher.txt>");

            // Only the member name changes; the INDICATORS group stays the same.
            _Replace("/INDICATORS/Falloff", "/INDICATORS/VerticalGradient");

            // Several old parts share one new class; all three thruster sizes, for instance, map
            // to the Thruster priorities.
            _ReplacePriorities("Cockpit", "ControlRoom");
            _ReplacePriorities("SmallThruster", "Thruster");
            _ReplacePriorities("MedThruster", "Thruster");
            _ReplacePriorities("BigThruster", "Thruster");
            _ReplacePriorities("AmmoFactory", "Factory");
            _ReplacePriorities("MissileFactory", "Factory");
            _ReplacePriorities("ShieldGenerator", "Defense");
            _ReplacePriorities("PointDefense", "Defense");
            _ReplacePriorities("MedCannon", "Weapon");
            _ReplacePriorities("BigCannon", "Weapon");
            _ReplacePriorities("SmallLaser", "Weapon");
            _ReplacePriorities("ElectroBolt", "Weapon");
            _ReplacePriorities("IonBeam", "Weapon");
            _ReplacePriorities("MissileLauncher", "Weapon");
            _ReplacePriorities("SensorArray", "Utility");
            _ReplacePriorities("PowerStorage", "Storage");
            _ReplacePriorities("AmmoStorage", "Storage");
            _ReplacePriorities("MissileStorage", "Storage");
            // The FTL entry has only a consume priority, so it gets a single direct rule instead
            // of the six-way helper.
            _Replace("/TERRAN_PRIORITIES/Ftl_Consume", "/PRIORITIES/Ftl_Supply/Empty");

            // Part key strings

            _ReplacePartKeyString("Parts/Armor2Wedge", "Parts/Armor1x2Wedge");
            // Part key strings are renamed to follow the new part folder names that _ReplacePart
            // applies in the path pass.
            _ReplacePartKeyString("Parts/Armor2", "Parts/Armor2x1");
            _ReplacePartKeyString("Parts/BigCannon", "Parts/CannonLarge");
            _ReplacePartKeyString("Parts/MedCannon", "Parts/CannonMed");
            _ReplacePartKeyString("Parts/Cockpit", "Parts/ControlRoomSmall");
            _ReplacePartKeyString("Parts/Quarters", "Parts/CrewQuartersMed");
            _ReplacePartKeyString("Parts/Bunk", "Parts/CrewQuartersSmall");
            _ReplacePartKeyString("Parts/ElectroBolt", "Parts/ElectroBolter");
            _ReplacePartKeyString("Parts/IonBeam", "Parts/IonBeamEmitter");
            _ReplacePartKeyString("Parts/SmallLaser", "Parts/LaserBlaster");
            _ReplacePartKeyString("Parts/Reactor", "Parts/ReactorSmall");
            _ReplacePartKeyString("Parts/ShieldGenerator", "Parts/ShieldGenSmall");
            _ReplacePartKeyString("Parts/Structure2Wedge", "Parts/Structure1x2Wedge");
            _ReplacePartKeyString("Parts/BigThruster", "Parts/ThrusterLarge");
            _ReplacePartKeyString("Parts/MedThruster", "Parts/ThrusterMed");
            _ReplacePartKeyString("Parts/SmallThruster", "Parts/ThrusterSmall");

            // The file is written back unconditionally, as in the path pass.
            File.WriteAllText(modFile, fileText);
        }

        /// <summary>
        /// Sets the mod's ID to s_authorID + "." + s_modID, e.g. author abc and mod shields give
        /// abc.shields. When mod.txt has no ID, a new field is inserted as its first child; Insert
        /// returns the new nodes, and only the first one is formatted. An existing ID is
        /// overwritten.
        /// </summary>
        static void AddModID(OTFile modTxt)
        {
            if (!modTxt.ExistsAtPath("ID"))
                modTxt.LocalChildren.Insert(0, $"ID = \"{s_authorID}.{s_modID}\"\n")[0].Format(OTFormatters.HumanReadable);
            else
                s_ots.WriteToPath(modTxt, "ID", $"{s_authorID}.{s_modID}");
        }
        /// <summary>
        /// Walks each entry of the Actions list in mod.txt and upgrades the kinds it recognises,
        /// leaving all other actions as they are. Each entry is cast to a group node, so the list
        /// is expected to hold only groups.
        /// </summary>
        static void DoModActionUpgrades(OTFile modTxt)
        {
            // A mod.txt without Actions still gets its ID, and there is nothing else to upgrade.
            if (!modTxt.ExistsAtPath("Actions"))
                return;

            foreach (OTListedNode lnode in (OTListNode)modTxt["Actions"])
            {
                OTGroupNode gnode = (OTGroupNode)lnode;
                // Action names are compared exactly, with case, unlike OverrideIn and AddTo below.
                String action = s_ots.ReadFromPath<String>(gnode, "Action");
                switch (action)
                {
                    case "Overrides":
                        // ToLower makes the match ignore capitalisation, which is why the case
                        // labels are written in lowercase.
                        String overrideIn = s_ots.ReadFromPath<String>(gnode, "OverrideIn").ToLower();
                        switch (overrideIn)
                        {
                            case "<effects/particles.txt>":
                                Console.WriteLine("Upgrading particle overrides action...");

                                // The Overrides body is saved as text before the group is cleared,
                                // because clearing removes the node it comes from.
                                String toAdd = gnode["Overrides"].GetDefiningText();
                                // Delete all the old nodes
                                gnode.LocalChildren.Clear();

                                // Add the new nodes
                                s_ots.WriteToPath(gnode, "Action", "Add");
                                s_ots.WriteToPath(gnode, "AddTo", "<rules.txt>");
                                s_ots.WriteToPath(gnode, "Name", "PARTICLES");
                                // Add returns the parsed nodes; the first one is renamed ToAdd, so
                                // the old Overrides content becomes the value of the rebuilt Add
                                // action on rules.txt.
                                gnode.LocalChildren.Add(toAdd)[0].Name = "ToAdd";

                                // Reformatting lays out the rebuilt action consistently after its
                                // fields were written in code.
                                gnode.Format(OTFormatters.HumanReadable);
                                break;

                            // Overrides of other files are left unchanged.
                            default:  // We can not upgrade this overrides action automatically.
                                break;
                        }
                        break;
                    case "AddMany":
                        String addTo = s_ots.ReadFromPath<String>(gnode, "AddTo").ToLower();
                        switch (addTo)
                        {
                            // Parts added to the terran parts list are upgraded one by one. Only
                            // reference entries are followed, and FindFinalTarget resolves each to
                            // its defining group. References whose target starts with "<./" are
                            // skipped, so those targets are never rewritten.
                            case "<ships/terran/terran.txt>/terran/parts":
                                Console.WriteLine("Upgrade parts...");
                                foreach (var item in (OTListNode)gnode["ManyToAdd"])
                                    if (item is OTReferenceNode reference && !reference.Target.StartsWith("<./"))
                                        DoPartUpgrade((OTGroupNode)reference.FindFinalTarget());
                                break;
                            case "<ships/terran/terran.txt>/terran/doors":
                                Console.WriteLine("Upgrading doors...");
                                // Doors go through the same reference filter as parts, but are
                                // tracked in their own visited set.
                                foreach (var item in (OTListNode)gnode["ManyToAdd"])
                                    if (item is OTReferenceNode reference && !reference.Target.StartsWith("<./"))
                                        DoDoorUpgarde((OTGroupNode)reference.FindFinalTarget());
                                break;
                            // Ships are followed for every reference entry, with no "<./" filter;
                            // DoShipUpgrade in turn upgrades the parts and doors each ship lists.
                            case "<rules.txt>/ships":
                                Console.WriteLine("Upgrading ships...");
                                foreach (var item in (OTListNode)gnode["ManyToAdd"])
                                    if (item is OTReferenceNode reference)
                                        DoShipUpgrade((OTGroupNode)reference.FindFinalTarget());
                                break;

                            // AddMany actions that target other lists are left unchanged.
                            default:  // We can not upgrade this AddMany action automatically.
                                break;
                        }
                        break;

                }
            }
        }

        /// <summary>
        /// Prefixes a ship's IDString with the author ID, keeps the old ID in OtherIDs, upgrades
        /// the parts and doors the ship references, and saves the file that holds the ship.
        /// Example: IDString my_ship with author abc becomes abc.my_ship, and OtherIDs gains
        /// my_ship.
        /// </summary>
        static void DoShipUpgrade(OTGroupNode shipNode)
        {
            Console.WriteLine($"Upgrading ship '{shipNode.FileRoot.FilePath}'...");
            // The old ID is read before anything is written, because it is both the suffix of the
            // new ID and the value added to OtherIDs.
            String idString = s_ots.ReadFromPath<String>(shipNode, "IDString");
            String newID = s_authorID + "." + idString;

            // LocalChildren holds only fields written in this node itself. When IDString is not
            // among them, an empty placeholder goes in first, so the write below has a local field
            // to set.
            if (!shipNode.LocalChildren.Contains("IDString"))
                shipNode.LocalChildren.Insert(0, "IDString = \"\"");

            // Upgrade IDString
            s_ots.WriteToPath(shipNode, "IDString", newID);
            // Upgrade OtherIDs
            if (shipNode.LocalChildren.Contains("OtherIDs"))
            {
                // An existing OtherIDs list is read, extended with the old ID and written back
                // whole, keeping its earlier entries in order.
                var list = s_ots.ReadFromPath<List<String>>(shipNode, "OtherIDs");
                list.Add(idString);
                s_ots.WriteToPath(shipNode, "OtherIDs", list);
            }
            else
            {
                // Otherwise a new OtherIDs list is inserted right after IDString, located by its
                // index in LocalChildren; the trailing newline and tab keep the surrounding
                // layout.
                int index = shipNode.LocalChildren.IndexOf(shipNode.LocalChildren["IDString"]) + 1;
                shipNode.LocalChildren.Insert(index, $"OtherIDs = [\"{idString}\"]\n\t");
            }

            // Unlike the IDString check, this uses the node's own Contains rather than
            // LocalChildren.Contains; the same "<./" filter as in the mod actions then applies to
            // each listed part.
            if (shipNode.Contains("Parts"))
            {
                Console.WriteLine($"Upgrading parts for ship '{shipNode.FileRoot.FilePath}'...");
                foreach (var item in (OTListNode)shipNode["Parts"])
                    if (item is OTReferenceNode reference && !reference.Target.StartsWith("<./"))
                        DoPartUpgrade((OTGroupNode)reference.FindFinalTarget());
            }

            if (shipNode.Contains("Doors"))
            {
                Console.WriteLine($"Upgrading doors for ship '{shipNode.FileRoot.FilePath}'...");
                foreach (var item in (OTListNode)shipNode["Doors"])
                    if (item is OTReferenceNode reference && !reference.Target.StartsWith("<./"))
                        DoDoorUpgarde((OTGroupNode)reference.FindFinalTarget());
            }

            // Saving the ship's file root writes the ID changes; parts and doors save their own
            // files inside their upgrade calls.
            shipNode.FileRoot.Save();
        }
        /// <summary>
        /// Upgrades one part: the same ID prefixing and OtherIDs handling as ships, then a
        /// restructuring of its Components group, then a save of the part's file. The visited set
        /// makes a repeated call for the same PathWithFile return at once, which matters because a
        /// part can be reached from an AddMany action and from several ships.
        /// </summary>
        static void DoPartUpgrade(OTGroupNode partNode)
        {
            if (!s_upgradedParts.Add(partNode.PathWithFile))
                return;

            Console.WriteLine($"Upgrading part '{partNode.FileRoot.FilePath}'...");
            String idString = s_ots.ReadFromPath<String>(partNode, "IDString");
            String newID = s_authorID + "." + idString;

            if (!partNode.LocalChildren.Contains("IDString"))
                partNode.LocalChildren.Insert(0, "IDString = \"\"");

            // Upgrade IDString
            s_ots.WriteToPath(partNode, "IDString", newID);
            // Upgrade OtherIDs
            if (partNode.LocalChildren.Contains("OtherIDs"))
            {
                var list = s_ots.ReadFromPath<List<String>>(partNode, "OtherIDs");
                list.Add(idString);
                s_ots.WriteToPath(partNode, "OtherIDs", list);
            }
            else
            {
                int index = partNode.LocalChildren.IndexOf(partNode.LocalChildren["IDString"]) + 1;
                partNode.LocalChildren.Insert(index, $"OtherIDs = [\"{idString}\"]\n\t");
            }

            // Components is changed only when it lives in the same file as the part; a Components
            // group whose FileRoot is a different file is left unchanged.
            var components = (OTGroupNode)partNode["Components"];
            if (components.FileRoot == partNode.FileRoot)
            {
                // The order of these calls matters: DoPartComponentUpgrades makes toggles that
                // reference IsOperational, DoOperationalUpgrade creates IsOperational, and
                // DoCommandUpgrade checks for it afterwards. Each later step inserts at index 0,
                // so Components ends up starting with the BlueprintSprite components, the
                // BlueprintBlendSprite components, the Power stats, the Crew stats,
                // CommandProvider and IsOperational, followed by the original components.
                DoPartComponentUpgrades(components);
                DoOperationalUpgrade(components);
                DoCommandUpgrade(partNode, components);
                DoUIStatsUpgrade(partNode, components);
                DoBlueprintUpgrade(partNode, components);
            }

            // The part's file is saved even when Components was left unchanged, so the ID changes
            // are kept.
            partNode.FileRoot.Save();
        }
        /// <summary>
        /// Works like DoPartUpgrade for a door: the same visited-set check, ID prefix and OtherIDs
        /// handling, with no component changes, followed by a save of the door's file.
        /// </summary>
        static void DoDoorUpgarde(OTGroupNode doorNode)
        {
            if (!s_upgradedDoors.Add(doorNode.PathWithFile))
                return;

            Console.WriteLine($"Upgrading door '{doorNode.FileRoot.FilePath}'...");
            String idString = s_ots.ReadFromPath<String>(doorNode, "IDString");
            String newID = s_authorID + "." + idString;

            if (!doorNode.LocalChildren.Contains("IDString"))
                doorNode.LocalChildren.Insert(0, "IDString = \"\"");

            // Upgrade IDString
            s_ots.WriteToPath(doorNode, "IDString", newID);
            // Upgrade OtherIDs
            if (doorNode.LocalChildren.Contains("OtherIDs"))
            {
                var list = s_ots.ReadFromPath<List<String>>(doorNode, "OtherIDs");
                list.Add(idString);
                s_ots.WriteToPath(doorNode, "OtherIDs", list);
            }
            else
            {
                int index = doorNode.LocalChildren.IndexOf(doorNode.LocalChildren["IDString"]) + 1;
                doorNode.LocalChildren.Insert(index, $"OtherIDs = [\"{idString}\"]\n\t");
            }

            doorNode.FileRoot.Save();
        }

        /// <summary>
        /// Applies per-component renames and conversions for the new component model. The loop runs
        /// over a copy of LocalChildren because some cases insert or remove components in the live
        /// collection; components inserted here are therefore not visited in this pass.
        /// </summary>
        static void DoPartComponentUpgrades(OTGroupNode components)
        {
            foreach (IOTGroupedNode groupedNode in new List<IOTGroupedNode>(components.LocalChildren))
            {
                if (groupedNode is OTGroupNode componentNode)
                {
                    // Effect factor fields are upgraded for every group component, whatever its
                    // Type.
                    UpgradeEffectFactors(components, componentNode, "FactorMediaEffectsWith");
                    UpgradeEffectFactors(components, componentNode, "FactorMediaEffectsIntensityWith");
                    UpgradeEffectFactors(components, componentNode, "FactorMediaEffectsSpeedWith");
                    UpgradeEffectFactors(components, componentNode, "FactorHitEffectsWith");

                    // Type is read for each group component, and the cases below match exact type
                    // names.
                    String type = s_ots.ReadFromPath<String>(componentNode, "Type");
                    switch (type)
                    {
                        case "UIToggle":
                            Console.WriteLine("Upgrading UIToggle component...");
                            // Only the field name changes; its value and position are kept.
                            componentNode["DefaultToggleValue"].Name = "Default";
                            break;
                        // Type is changed in place, and a Toggle = IsOperational field is inserted
                        // at position 1, after the first child. DoOperationalUpgrade creates the
                        // referenced IsOperational component later, when the part has operational
                        // requirements.
                        case "OperationEffects":
                            Console.WriteLine("Converting OperationEffects to ToggleEffects...");
                            ((OTGroupedFieldNode)componentNode["Type"]).Value = "ToggleEffects";
                            componentNode.LocalChildren.Insert(1, $"Toggle = IsOperational\n\t\t\t");
                            componentNode["BecameOperationalMediaEffects"].Name = "ToggledOnMediaEffects";
                            componentNode["BecameNonOperationalMediaEffects"].Name = "ToggledOffMediaEffects";
                            break;
                        // Each indicator's Source is renamed to Toggle. If that source is a
                        // TurretWeapon or BeamWeapon, the indicator is pointed at the weapon's
                        // AmmoStorage reference instead, or, when the part also has a component
                        // named AmmoStorage, at both through a Sources list.
                        case "IndicatorSprites":
                            Console.WriteLine("Upgrading IndicatorSprites component...");
                            OTListNode indicatorsNode = (OTListNode)componentNode["Indicators"];
                            foreach (OTListedNode listedNode in indicatorsNode)
                            {
                                OTGroupNode indicatorNode = (OTGroupNode)listedNode;
                                if (indicatorNode.Contains("Source"))
                                {
                                    OTGroupedFieldNode sourceNode = (OTGroupedFieldNode)indicatorNode["Source"];
                                    sourceNode.Name = "Toggle";
                                    // The source value is the name of a sibling component, looked
                                    // up in the same Components group.
                                    OTGroupNode sourceComponent = (OTGroupNode)components[sourceNode.Value];
                                    String sourceType = s_ots.ReadFromPath<String>(sourceComponent, "Type");
                                    // Only weapon sources are redirected; any other source keeps
                                    // its value under the new name Toggle.
                                    if ((sourceType == "TurretWeapon") || (sourceType == "BeamWeapon"))
                                    {
                                        String source = s_ots.ReadFromPath<String>(sourceComponent, "AmmoStorage");
                                        if (components.Contains("AmmoStorage"))
                                        {
                                            // The list holds the weapon's ammo storage reference
                                            // and the literal AmmoStorage component. The field is
                                            // renamed to Sources first so the write below replaces
                                            // it, and the Sources branch further down then folds
                                            // the list into a MultiToggle.
                                            List<String> sources = new List<String> { source, "AmmoStorage" };
                                            sourceNode.Name = "Sources";
                                            s_ots.WriteToPath(indicatorNode, "Sources", sources);
                                        }
                                        else
                                            sourceNode.Value = source;
                                    }
                                }
                                // Any indicator with several sources, whether written that way
                                // originally or created just above, gets its own MultiToggle
                                // component. Example: an IndicatorSprites component named Lights
                                // with the indicator at index 2 gives a component LightsToggles2
                                // whose Toggles are the old Sources and whose Mode comes from
                                // MultiSourceMode, defaulting to All.
                                if (indicatorNode.Contains("Sources"))
                                {
                                    var toggleRefs = s_ots.ReadFromPath<List<String>>(indicatorNode, "Sources");
                                    // index is the IndicatorSprites component's position, so
                                    // inserting there places the MultiToggle directly above it;
                                    // indicatorIndex keeps the names unique when one component has
                                    // several such indicators.
                                    int index = components.LocalChildren.IndexOf(componentNode);
                                    int indicatorIndex = indicatorsNode.LocalChildren.IndexOf(indicatorNode);
                                    String name = $"{componentNode.Name}Toggles{indicatorIndex}";
                                    // Insert parses text such as "LightsToggles2{}" into an empty
                                    // group, which the writes below fill in before it is
                                    // formatted.
                                    OTGroupedGroupNode multiToggleNode = (OTGroupedGroupNode)components.LocalChildren.Insert(index, $"{name}{{}}\n\t\t")[0];
                                    s_ots.WriteToPath(multiToggleNode, "Type", "MultiToggle");
                                    s_ots.WriteToPath(multiToggleNode, "Toggles", toggleRefs);
                                    s_ots.WriteToPath(multiToggleNode, "Mode", s_ots.ReadOptionalFromPath<String>(indicatorNode, "MultiSourceMode", "All"));
                                    multiToggleNode.Format(OTFormatters.HumanReadable);
                                    // The list is overwritten with the new component's name and
                                    // then renamed Toggle, leaving the indicator with a single
                                    // toggle reference.
                                    s_ots.WriteToPath(indicatorNode, "Sources", name);
                                    indicatorNode["Sources"].Name = "Toggle";
                                }
                            }
                            break;
                        // A Priorities group holding references to the three separate priority
                        // fields is inserted where LowConsumeJobPriority sits, or at the top when
                        // it is absent. Any of those fields that is missing is then added with the
                        // value 1, so every reference in Priorities has a target.
                        case "AmmoConsumer":
                            Console.WriteLine("Upgrading AmmoConsumer component...");
                            int priorityIndex = componentNode.LocalChildren.Contains("LowConsumeJobPriority") ? componentNode.LocalChildren.IndexOf(componentNode["LowConsumeJobPriority"]) : -1;
                            if (priorityIndex < 0)
                                priorityIndex = 0;
                            componentNode.LocalChildren.Insert(priorityIndex, $"Priorities = {{ Low=&../LowConsumeJobPriority; High=&../HighConsumeJobPriority; Empty=&../EmptyConsumeJobPriority }}\n\t\t\t");
                            if (!componentNode.LocalChildren.Contains("LowConsumeJobPriority"))
                                componentNode.LocalChildren.Add($"LowConsumeJobPriority = 1\n\t\t\t");
                            if (!componentNode.LocalChildren.Contains("HighConsumeJobPriority"))
                                componentNode.LocalChildren.Add($"HighConsumeJobPriority = 1\n\t\t\t");
                            if (!componentNode.LocalChildren.Contains("EmptyConsumeJobPriority"))
                                componentNode.LocalChildren.Add($"EmptyConsumeJobPriority = 1\n\t\t\t");

                            // The first FtlDrive component whose ReadyToggle has the same value as
                            // AmmoDesireToggle loses its ReadyToggle, and AmmoDesireToggle is
                            // pointed at the drive component itself. Example: AmmoDesireToggle =
                            // FtlReady and a drive named Ftl with ReadyToggle = FtlReady give
                            // AmmoDesireToggle = Ftl. With no match, the value is left as it is.
                            if (componentNode.LocalChildren.Contains("AmmoDesireToggle"))
                            {
                                OTFieldNode ftlReadyRef = (OTFieldNode)componentNode.LocalChildren["AmmoDesireToggle"];
                                OTGroupNode readyNode = null;
                                foreach (IOTGroupedNode child in components)
                                    if (s_ots.ReadFromPath<String>(child, "Type") == "FtlDrive" && s_ots.ReadOptionalFromPath<String>(child, "ReadyToggle") == ftlReadyRef.Value)
                                    {
                                        readyNode = (OTGroupNode)child;
                                        // The search stops at the first match, so only one drive
                                        // is changed, and the enumeration ends right after that
                                        // drive's own children are edited.
                                        readyNode.LocalChildren.Remove("ReadyToggle");
                                        break;
                                    }

                                if (readyNode != null)
                                    ftlReadyRef.Value = readyNode.Name;
                            }
                            break;
                        // MinCrew becomes Crew, and the crew priorities get the same
                        // Priorities-plus-defaults treatment as AmmoConsumer, anchored at
                        // FirstCrewJobPriority.
                        case "PartCrew":
                            Console.WriteLine("Upgrading PartCrew component...");
                            componentNode["MinCrew"].Name = "Crew";
                            int crewIndex = componentNode.LocalChildren.Contains("FirstCrewJobPriority") ? componentNode.LocalChildren.IndexOf(componentNode["FirstCrewJobPriority"]) : -1;
                            if (crewIndex < 0)
                                crewIndex = 0;
                            componentNode.LocalChildren.Insert(crewIndex, $"Priorities = {{ First=&../FirstCrewJobPriority; Additional=&../AdditionalCrewJobPriority; Full=&../FullCrewJobPriority }}\n\t\t\t");
                            if (!componentNode.LocalChildren.Contains("FirstCrewJobPriority"))
                                componentNode.LocalChildren.Add($"FirstCrewJobPriority = 1\n\t\t\t");
                            if (!componentNode.LocalChildren.Contains("AdditionalCrewJobPriority"))
                                componentNode.LocalChildren.Add($"AdditionalCrewJobPriority = 1\n\t\t\t");
                            if (!componentNode.LocalChildren.Contains("FullCrewJobPriority"))
                                componentNode.LocalChildren.Add($"FullCrewJobPriority = 1\n\t\t\t");
                            break;
                        // A Trigger field holding the ChainedTo value is inserted right after
                        // ChainedTo, which stays in place. A component that already has a Trigger
                        // is skipped, so a repeated run does not add a second one.
                        case "TriggeredEffects":
                            Console.WriteLine("Upgrading TriggeredEffects component...");
                            // This probably means that we've already upgraded it.
                            if (componentNode.ExistsAtPath("Trigger"))
                                break;
                            OTGroupedFieldNode chainedTo = (OTGroupedFieldNode)componentNode["ChainedTo"];
                            int triggerIndex = componentNode.LocalChildren.IndexOf(chainedTo);
                            // Insert returns the new nodes; the first one is formatted to match
                            // the layout of its neighbours.
                            componentNode.LocalChildren.Insert(triggerIndex + 1, $"Trigger = {chainedTo.Value}\n\t\t\t")[0].Format(OTFormatters.HumanReadable);
                            break;
                        // The Toggle component is removed from the live collection, which is
                        // possible during this loop because the loop walks a copy.
                        case "Toggle":
                            components.LocalChildren.Remove(componentNode);
                            break;
                        // The component becomes a MultiToggle, and its Prerequisites list is kept
                        // under the name Toggles.
                        case "MultiOperationalPrerequisite":
                            ((OTGroupedFieldNode)componentNode["Type"]).Value = "MultiToggle";
                            componentNode["Prerequisites"].Name = "Toggles";
                            break;
                    }
                }
            }
        }
        /// <summary>
        /// When fieldName names an ArcShield component, the field is redirected to that shield's
        /// DrainAmmoFrom value. Example: FactorMediaEffectsWith = Shield, where Shield has Type
        /// ArcShield and DrainAmmoFrom = Battery, becomes FactorMediaEffectsWith = Battery. Fields
        /// that are absent or name another type of component are left unchanged.
        /// </summary>
        static void UpgradeEffectFactors(OTGroupNode components, OTGroupNode componentNode, String fieldName)
        {
            var factorWithString = s_ots.ReadOptionalFromPath<String>(componentNode, fieldName);
            // The field's value is used as a path segment, so it has to be the name of a sibling
            // in components.
            if (factorWithString != null && s_ots.ReadFromPath<String>(components, $"{factorWithString}/Type") == "ArcShield")
            {
                var drainAmmoFrom = s_ots.ReadFromPath<String>(components, $"{factorWithString}/DrainAmmoFrom");
                s_ots.WriteToPath(componentNode, fieldName, drainAmmoFrom);
            }
        }
        /// <summary>
        /// Replaces the per-component RequiredForWholePartOperation flags with one MultiToggle
        /// component named IsOperational. It requires every flagged component plus every PartCrew
        /// component, and then components that should only work when the part is operational are
        /// connected to it. Example: Crew (PartCrew) and Reactor with the flag set produce
        /// IsOperational with Type MultiToggle, Toggles [Crew, Reactor] and Mode All.
        /// </summary>
        static void DoOperationalUpgrade(OTGroupNode components)
        {
            Console.WriteLine("Doing part operational logic upgrade...");
            List<String> toggles = new List<String>();
            foreach (IOTGroupedNode node in components)
            {
                if (node is OTGroupNode componentNode)
                {
                    // A missing flag reads as false.
                    Boolean requiredForWholePartOperation = s_ots.ReadOptionalFromPath<Boolean>(componentNode, "RequiredForWholePartOperation");
                    String type = s_ots.ReadFromPath<String>(componentNode, "Type");

                    // PartCrew components count as requirements even without the flag.
                    if (requiredForWholePartOperation || type == "PartCrew")
                    {
                        Console.WriteLine("Found component required for operation: " + componentNode.Name);
                        toggles.Add(componentNode.Name);
                        // The old flag is removed as it is collected; this changes only the
                        // component's own children, not the collection being enumerated.
                        componentNode.LocalChildren.Remove("RequiredForWholePartOperation");
                    }
                }
            }

            // With no requirements, there is no IsOperational component and no hooking pass.
            if (toggles.Count == 0)
                return;
     
            Console.WriteLine("Adding IsOperational component...");
            // Inserted at the top of Components as an empty group that the writes below fill.
            OTGroupedGroupNode isOpNode = (OTGroupedGroupNode)components.LocalChildren.Insert(0, "IsOperational{}\n\t\t")[0];

            s_ots.WriteToPath(isOpNode, "Type", "MultiToggle");
            s_ots.WriteToPath(isOpNode, "Toggles", toggles);
            s_ots.WriteToPath(isOpNode, "Mode", "All");

            isOpNode.Format(OTFormatters.HumanReadable);

            Console.WriteLine("Hooking up operational-only components to IsOperational component...");
            // This second pass walks the live collection, which now includes IsOperational itself;
            // that component's type is MultiToggle and it has no OnlyWhenOperational flag, so it
            // is not hooked to itself.
            foreach (IOTGroupedNode node in components.LocalChildren)
            {
                if (node is OTGroupNode componentNode)
                {
                    // An OnlyWhenOperational = true field becomes OperationalToggle =
                    // IsOperational by renaming the same node and changing its value, so it keeps
                    // its position.
                    if (s_ots.ReadOptionalFromPath<Boolean>(componentNode, "OnlyWhenOperational"))
                    {
                        Console.WriteLine($"Hooking component {componentNode.Name} up to the IsOperational component...");
                        OTGroupedFieldNode onlyWhenOperationalNode = (OTGroupedFieldNode)componentNode["OnlyWhenOperational"];
                        onlyWhenOperationalNode.Name = "OperationalToggle";
                        onlyWhenOperationalNode.Value = "IsOperational";
                    }
                    else
                    {
                        String componentType = s_ots.ReadFromPath<String>(componentNode, "Type");
                        switch(componentType)
                        {
                            // Components of these types get a new OperationalToggle even without
                            // the old flag. It goes in at position 1, after the first child, or at
                            // position 0 when the component is empty.
                            case "ArcShield":
                            case "FtlDrive":
                            case "Graphics":
                            case "Thruster":
                            case "TurretWeapon":
                            case "FixedWeapon":
                                Console.WriteLine($"Hooking component {componentNode.Name} up to the IsOperational component...");
                                int index = componentNode.LocalChildren.Count > 0 ? 1 : 0;
                                componentNode.LocalChildren.Insert(index, $"OperationalToggle = IsOperational\n\t\t\t");
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Parts whose own TypeCategories include command get a CommandProvider component at the
        /// top of Components. It is tied to IsOperational only when DoOperationalUpgrade created
        /// that component, which is why this step runs after it.
        /// </summary>
        static void DoCommandUpgrade(OTGroupNode partNode, OTGroupNode components)
        {
            if (partNode.LocalChildren.Contains("TypeCategories") && s_ots.ReadFromPath<List<String>>(partNode, "TypeCategories").Contains("command"))
            {
                Console.WriteLine("Adding CommandProvider component...");
                OTGroupedGroupNode newComponent = (OTGroupedGroupNode)components.LocalChildren.Insert(0, $"CommandProvider{{}}\n\t\t")[0];
                s_ots.WriteToPath(newComponent, "Type", "CommandProvider");
                if (components.ExistsAtPath("IsOperational"))
                    s_ots.WriteToPath(newComponent, "OperationalToggle", "IsOperational");

                newComponent.Format(OTFormatters.HumanReadable);
            }
        }
        /// <summary>
        /// Moves the part-level CrewUIStats and PowerUIStats groups into Components as UIStats
        /// components. Each group's defining text is inserted at the top of Components, given Type
        /// UIStats and a Stat of Crew or Power, and formatted, and the original group is removed
        /// from the part. Power is inserted after Crew, so it ends up above it.
        /// </summary>
        static void DoUIStatsUpgrade(OTGroupNode partNode, OTGroupNode components)
        {
            Console.WriteLine("Upgrading UIStats...");
            if (partNode.LocalChildren.Contains("CrewUIStats"))
            {
                OTGroupedGroupNode crewNode = (OTGroupedGroupNode)partNode.LocalChildren["CrewUIStats"];
                OTGroupedGroupNode crewStatsNode = (OTGroupedGroupNode)components.LocalChildren.Insert(0, crewNode.GetDefiningText() + "\n\t\t")[0];
                s_ots.WriteToPath(crewStatsNode, "Type", "UIStats");
                s_ots.WriteToPath(crewStatsNode, "Stat", "Crew");
                crewStatsNode.Format(OTFormatters.HumanReadable);
                partNode.LocalChildren.Remove(crewNode);
            }
            if (partNode.LocalChildren.Contains("PowerUIStats"))
            {
                OTGroupedGroupNode powerNode = (OTGroupedGroupNode)partNode.LocalChildren["PowerUIStats"];
                OTGroupedGroupNode powerStatsNode = (OTGroupedGroupNode)components.LocalChildren.Insert(0, powerNode.GetDefiningText() + "\n\t\t")[0];
                s_ots.WriteToPath(powerStatsNode, "Type", "UIStats");
                s_ots.WriteToPath(powerStatsNode, "Stat", "Power");
                powerStatsNode.Format(OTFormatters.HumanReadable);
                partNode.LocalChildren.Remove(powerNode);
            }
        }
        /// <summary>
        /// Turns each entry of the part's BlueprintBlendSprites and BlueprintSprites lists into its
        /// own component named with the list index, e.g. BlueprintSprite0, BlueprintSprite1, each
        /// holding the entry's body text and a matching Type. Inserting at spriteIndex keeps list
        /// order, and because both lists start at 0, the BlueprintSprite components end up above
        /// the BlueprintBlendSprite ones.
        /// </summary>
        static void DoBlueprintUpgrade(OTGroupNode partNode, OTGroupNode components)
        {
            Console.WriteLine("Upgrading blueprints...");
            if (partNode.LocalChildren.Contains("BlueprintBlendSprites"))
            {
                OTListNode spritesNode = (OTListNode)partNode.LocalChildren["BlueprintBlendSprites"];
                Int32 spriteIndex = 0;
                foreach (OTListedNode spriteNode in spritesNode)
                {
                    // Each list entry is expected to be a group; its trimmed body text is copied
                    // verbatim under the new component name.
                    String bodyText = ((OTGroupNode)spriteNode).GetBodyText().Trim();
                    OTGroupedGroupNode sprite = (OTGroupedGroupNode)components.LocalChildren.Insert(spriteIndex, $"BlueprintBlendSprite{spriteIndex}\n\t\t{bodyText}\n\t\t")[0];
                    s_ots.WriteToPath(sprite, "Type", "BlueprintBlendSprite");
                    spriteIndex++;
                }
                // The list is removed only after the loop, so the enumeration never sees its own
                // collection change.
                partNode.LocalChildren.Remove(spritesNode);
            }
            if (partNode.LocalChildren.Contains("BlueprintSprites"))
            {
                OTListNode sprites = (OTListNode)partNode.LocalChildren["BlueprintSprites"];
                Int32 spriteIndex = 0;
                foreach (OTListedNode spriteNode in sprites)
                {
                    String bpText = ((OTGroupNode)spriteNode).GetBodyText().Trim();
                    OTGroupedGroupNode blueprintSprite = (OTGroupedGroupNode)components.LocalChildren.Insert(spriteIndex, $"BlueprintSprite{spriteIndex}\n\t\t{bpText}\n\t\t")[0];
                    s_ots.WriteToPath(blueprintSprite, "Type", "BlueprintSprite");
                    spriteIndex++;
                }
                // The BlueprintSprites list is likewise removed from the part only once all of its
                // entries have become components.
                partNode.LocalChildren.Remove(sprites);
            }
        }
    }
}
