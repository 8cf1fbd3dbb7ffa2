/*
 * Describes one game area: its monsters, boss waves, spawn timing, background, quest, cinematic,
 * weather and time of day, all loaded from a string-keyed dictionary. ReadData fills the basic
 * fields and keeps the raw "properties" dictionary, and ReadProperties then derives spawn and
 * display settings from it. SetLevelSpecificProperties reruns that step with a per-level override
 * dictionary. Several values fall back to the background definition when the area does not set
 * them, and the linked background, quest and cinematic definitions are fetched by ID from
 * CrusadersGameDataSet.Instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityGameEngine.Data;
using UnityGameEngine.Utilities;

namespace CrusadersGame.Defs
{
  public class AreaDef : DataDef
  {
    public string Name = string.Empty;

    public List<int> Monsters = new List<int>();

    public int LootDrops;

    /// <summary>
    /// Holds one inner list per boss wave, each with the monster IDs read from the "waves" entry;
    /// NumBossWaves and HasBossWaves count these lists.
    /// </summary>
    public List<List<int>> Bosses = new List<List<int>>();

    public bool FlagLastBossWaveAsBosses = true;

    public bool SpawnBossesOnRepeat = true;

    public double BaseSpawnTime = 5.0;

    public int MinSpawns = 1;

    public int MaxSpawns = 4;

    public RefPair<int, int> MonsterToCollectSpawnRange;

    public MonsterDef MonsterToCollect;

    public int QuestID = -1;

    public int CinematicID = -1;

    public double MonsterDamageMultiplier = 1.0;

    public Dictionary<string, Dictionary<string, object>> MonsterSpawners;

    public Dictionary<string, Dictionary<string, object>> MonsterGenerators;

    public Dictionary<string, Dictionary<string, object>> DoodadInfo;

    public Dictionary<string, Dictionary<string, object>> StaticMonsters;

    public Dictionary<int, Dictionary<string, object>> AreaMonsterProperties;

    public int IconGraphic;

    public int BackgroundDefID;

    /// <summary>
    /// Keeps the raw "properties" dictionary so ReadProperties can rebuild the derived fields on
    /// each call.
    /// </summary>
    private Dictionary<string, object> Properties = new Dictionary<string, object>();

    /// <summary>
    /// Holds override dictionaries keyed by level number, read from "level_specific_properties"
    /// inside Properties.
    /// </summary>
    private Dictionary<int, Dictionary<string, object>> LevelSpecificProperties = new Dictionary<int, Dictionary<string, object>>();

    public string KillAllEvent;

    public AreaDef()
      : base(null)
    {
    }

    /// <summary>
    /// A null dictionary leaves every field at its default.
    /// </summary>
    public AreaDef(Dictionary<string, object> data)
      : base(null)
    {
      if (data == null)
        return;
      this.ReadData(data);
    }

    public int NumBossWaves
    {
      get
      {
        return this.Bosses.Count;
      }
    }

    public bool HasBossWaves
    {
      get
      {
        return this.Bosses.Count > 0;
      }
    }

    private HashSet<string> tags { get; set; }

    /// <summary>
    /// Returns the area's own tags when "area_tags" was read, otherwise the background's tags, or
    /// an empty sequence when neither exists.
    /// </summary>
    public IEnumerable<string> Tags
    {
      get
      {
        if (this.tags == null && this.BackgroundDef == null)
          return Enumerable.Empty<string>();
        if (this.tags != null)
          return this.tags;
        return this.BackgroundDef.Tags;
      }
    }

    private BackgroundDef backgroundDef { get; set; }

    public BackgroundDef BackgroundDef
    {
      get
      {
        // The result is cached only once the lookup returns non-null, so a missing background is
        // looked up again on each access.
        if (this.backgroundDef == null)
          this.backgroundDef = CrusadersGameDataSet.Instance.GetBackgroundDefByID(this.BackgroundDefID);
        return this.backgroundDef;
      }
    }

    private float? spawnAreaStart { get; set; }

    public float SpawnAreaStart
    {
      get
      {
        // Uses "spawn_area_start" from Properties when it was read, else the background's value;
        // SpawnAreaEnd and IsFixed follow the same rule.
        return this.spawnAreaStart ?? this.BackgroundDef.SpawnAreaStart;
      }
    }

    private float? spawnAreaEnd { get; set; }

    public float SpawnAreaEnd
    {
      get
      {
        return this.spawnAreaEnd ?? this.BackgroundDef.SpawnAreaEnd;
      }
    }

    private QuestDef questDef { get; set; }

    public QuestDef QuestDef
    {
      get
      {
        // The quest is looked up by QuestID on first access and then cached; the setter can
        // replace the cached definition directly.
        if (this.questDef == null)
          this.questDef = CrusadersGameDataSet.Instance.GetQuestDefByID(this.QuestID);
        return this.questDef;
      }
      set
      {
        this.questDef = value;
      }
    }

    public int AreaSetID;

    public int MapID;

    private bool? isFixed { get; set; }

    public bool IsFixed
    {
      get
      {
        return this.isFixed ?? this.BackgroundDef.IsFixed;
      }
    }

    public AreaDef.WeatherType Weather;

    public AreaDef.TimeOfDayType TimeOfDay;

    public CinematicDef CinematicDef
    {
      get
      {
        // Nothing is cached here: every access does a fresh lookup by CinematicID.
        return CrusadersGameDataSet.Instance.GetCinematicDefByID(this.CinematicID);
      }
    }

    public override void ReadData(Dictionary<string, object> data)
    {
      // Bosses is cleared first, so a second ReadData without "waves" leaves no boss waves. Other
      // fields keep their earlier values when their key is absent.
      this.Bosses.Clear();
      if (data.ContainsKey("id"))
        this.ID = SafeRead.Int(data, "id");
      if (data.ContainsKey("name"))
        this.Name = SafeRead.GetString(data, "name");
      if (data.ContainsKey("background_id"))
        this.BackgroundDefID = SafeRead.Int(data, "background_id");
      if (data.ContainsKey("icon_graphic_id"))
        this.IconGraphic = SafeRead.Int(data, "icon_graphic_id");
      if (data.ContainsKey("loot_drops"))
        this.LootDrops = SafeRead.Int(data, "loot_drops");
      if (data.ContainsKey("monsters"))
        this.Monsters = SafeRead.ListInt(data, "monsters", null, true);
      if (data.ContainsKey("area_set_id"))
        this.AreaSetID = SafeRead.Int(data, "area_set_id");
      if (data.ContainsKey("quest_id"))
        this.QuestID = SafeRead.Int(data, "quest_id");
      if (data.ContainsKey("cinematics_id"))
        this.CinematicID = SafeRead.Int(data, "cinematics_id");
      if (data.ContainsKey("waves"))
      {
        // Each wave must be a list, and each element is converted with Convert.ToInt32, so
        // [[12,13],[14]] becomes two waves and NumBossWaves is 2.
        IEnumerable<List<object>> source = Enumerable.Select(SafeRead.ListObject(data, "waves"), e => (List<object>) e);
        List<List<int>> bossWaves = new List<List<int>>();
        foreach (List<object> objectList in source)
          bossWaves.Add(Enumerable.ToList<int>(Enumerable.Select<object, int>((IEnumerable<object>) objectList, new Func<object, int>(Convert.ToInt32))));
        this.Bosses = bossWaves;
      }
      if (data.ContainsKey("properties"))
      {
        this.Properties = SafeRead.DictStrObj(data, "properties");
        if (this.Properties.ContainsKey("level_specific_properties"))
          this.LevelSpecificProperties = SafeRead.DictIntDictStrObj(this.Properties, "level_specific_properties");
        // Applies the base properties with no overrides; level overrides come only through
        // SetLevelSpecificProperties.
        this.ReadProperties(null);
      }
      if (data.ContainsKey("map_id"))
        this.MapID = SafeRead.Int(data, "map_id");
    }

    /// <summary>
    /// Recomputes the derived properties for a level. The level's override dictionary is applied
    /// when one exists; otherwise the base properties are used alone.
    /// </summary>
    public void SetLevelSpecificProperties(int level)
    {
      if (this.LevelSpecificProperties.ContainsKey(level))
        this.ReadProperties(this.LevelSpecificProperties[level]);
      else
        this.ReadProperties(null);
    }

    public void ReadProperties(Dictionary<string, object> overrides = null)
    {
      // These four values and the time and weather strings are reset from Properties, or to their
      // defaults, on every call, so overrides from an earlier level do not linger.
      this.BaseSpawnTime = this.Properties.ContainsKey("spawn_time") ? SafeRead.Double(this.Properties, "spawn_time") : 5.0;
      this.MinSpawns = this.Properties.ContainsKey("min_spawns") ? SafeRead.Int(this.Properties, "min_spawns") : 1;
      this.MaxSpawns = this.Properties.ContainsKey("max_spawns") ? SafeRead.Int(this.Properties, "max_spawns") : 4;
      this.MonsterDamageMultiplier = this.Properties.ContainsKey("monster_damage_multiplier") ? SafeRead.Double(this.Properties, "monster_damage_multiplier") : 1.0;
      string timeOfDay = this.Properties.ContainsKey("time") ? SafeRead.GetString(this.Properties, "time") : string.Empty;
      string weather = this.Properties.ContainsKey("weather") ? SafeRead.GetString(this.Properties, "weather") : string.Empty;
      // Overrides win over Properties key by key. Example: Properties {spawn_time: 3} with
      // overrides {spawn_time: 2, max_spawns: 6} gives BaseSpawnTime 2, MinSpawns 1 and MaxSpawns
      // 6.
      if (overrides != null)
      {
        if (overrides.ContainsKey("spawn_time"))
          this.BaseSpawnTime = SafeRead.Double(overrides, "spawn_time");
        if (overrides.ContainsKey("min_spawns"))
          this.MinSpawns = SafeRead.Int(overrides, "min_spawns");
        if (overrides.ContainsKey("max_spawns"))
          this.MaxSpawns = SafeRead.Int(overrides, "max_spawns");
        if (overrides.ContainsKey("monster_damage_multiplier"))
          this.MonsterDamageMultiplier = SafeRead.Double(overrides, "monster_damage_multiplier");
        if (overrides.ContainsKey("time"))
          timeOfDay = SafeRead.GetString(overrides, "time");
        if (overrides.ContainsKey("weather"))
          weather = SafeRead.GetString(overrides, "weather");
      }
      // The following fields are assigned only when their key is present, so they keep any value
      // from an earlier call, and overrides do not affect them.
      if (this.Properties.ContainsKey("monster_spawners"))
        this.MonsterSpawners = SafeRead.DictStrDictStrObj(this.Properties, "monster_spawners");
      if (this.Properties.ContainsKey("monster_generators"))
        this.MonsterGenerators = SafeRead.DictStrDictStrObj(this.Properties, "monster_generators");
      if (this.Properties.ContainsKey("doodad_info"))
        this.DoodadInfo = SafeRead.DictStrDictStrObj(this.Properties, "doodad_info");
      if (this.Properties.ContainsKey("static_monsters"))
        this.StaticMonsters = SafeRead.DictStrDictStrObj(this.Properties, "static_monsters");
      if (this.Properties.ContainsKey("area_monster_properties"))
      {
        this.AreaMonsterProperties = new Dictionary<int, Dictionary<string, object>>();
        // Keys of "area_monster_properties" are parsed with int.Parse, so a non-numeric key throws
        // FormatException.
        this.AreaMonsterProperties.AddRange<int, Dictionary<string, object>>( Enumerable.Select<KeyValuePair<string, Dictionary<string, object>>, KeyValuePair<int, Dictionary<string, object>>>((IEnumerable<KeyValuePair<string, Dictionary<string, object>>>)SafeRead.DictStrDictStrObj(this.Properties, "area_monster_properties"), (Func<KeyValuePair<string, Dictionary<string, object>>, KeyValuePair<int, Dictionary<string, object>>>) (kvp => new KeyValuePair<int, Dictionary<string, object>>(int.Parse(kvp.Key), kvp.Value))));
      }
      if (this.Properties.ContainsKey("spawn_area_start"))
        this.spawnAreaStart = new float?((float) SafeRead.Double(this.Properties, "spawn_area_start"));
      if (this.Properties.ContainsKey("spawn_area_end"))
        this.spawnAreaEnd = new float?((float) SafeRead.Double(this.Properties, "spawn_area_end"));
      if (this.Properties.ContainsKey("is_fixed"))
        this.isFixed = new bool?(SafeRead.Bool(this.Properties, "is_fixed"));
      if (this.Properties.ContainsKey("area_tags"))
        this.tags = new HashSet<string>(SafeRead.ListString(this.Properties, "area_tags", null, true));
      // Only "night" gives Night; any other string, including an empty one, gives Day.
      switch (timeOfDay)
      {
        case "night":
          this.TimeOfDay = AreaDef.TimeOfDayType.Night;
          break;
        case "none":
        case "day":
        default:
          this.TimeOfDay = AreaDef.TimeOfDayType.Day;
          break;
      }
      this.Weather = AreaDef.GetWeatherFromString(weather);
      // The value is inverted: "no_bosses_in_waves" set to true makes FlagLastBossWaveAsBosses
      // false.
      if (this.Properties.ContainsKey("no_bosses_in_waves"))
        this.FlagLastBossWaveAsBosses = !SafeRead.Bool(this.Properties, "no_bosses_in_waves");
      if (this.Properties.ContainsKey("kill_all_event"))
        this.KillAllEvent = SafeRead.GetString(this.Properties, "kill_all_event");
      // Returning early skips only this last setting, so SpawnBossesOnRepeat keeps its previous
      // value when the key is absent.
      if (!this.Properties.ContainsKey("spawn_bosses_on_repeat"))
        return;
      this.SpawnBossesOnRepeat = SafeRead.Bool(this.Properties, "spawn_bosses_on_repeat");
    }

    /// <summary>
    /// Maps a weather string to its enum value; unknown, empty or null strings give None.
    /// </summary>
    public static AreaDef.WeatherType GetWeatherFromString(string weather)
    {
      switch (weather)
      {
        case "none":
        default:
          return AreaDef.WeatherType.None;
        case "thunderstorm":
          return AreaDef.WeatherType.Thunderstorm;
        case "rain":
          return AreaDef.WeatherType.Rain;
        case "snow":
          return AreaDef.WeatherType.Snow;
      }
    }

    public void ReadQuestDetails(Dictionary<string, object> questDetails)
    {
    }

    /// <summary>
    /// Copies the listed fields only. The lists and dictionaries are shared with the source
    /// instance, so changing one area's collections changes the other's. Other fields, such as the
    /// spawner dictionaries and spawn counts, keep this instance's values.
    /// </summary>
    public void CopyFrom(AreaDef areaDef)
    {
      this.ID = areaDef.ID;
      this.Name = areaDef.Name;
      this.BackgroundDefID = areaDef.BackgroundDefID;
      this.IconGraphic = areaDef.IconGraphic;
      this.AreaSetID = areaDef.AreaSetID;
      this.MapID = areaDef.MapID;
      this.LootDrops = areaDef.LootDrops;
      this.Bosses = areaDef.Bosses;
      this.Monsters = areaDef.Monsters;
      this.BaseSpawnTime = areaDef.BaseSpawnTime;
      this.Weather = areaDef.Weather;
      this.TimeOfDay = areaDef.TimeOfDay;
      this.MonsterDamageMultiplier = areaDef.MonsterDamageMultiplier;
      this.LevelSpecificProperties = areaDef.LevelSpecificProperties;
      this.Properties = areaDef.Properties;
      this.FlagLastBossWaveAsBosses = areaDef.FlagLastBossWaveAsBosses;
      this.isFixed = areaDef.isFixed;
      this.tags = areaDef.tags;
    }

    public enum TimeOfDayType
    {
      Day,
      Night,
    }

    public enum WeatherType
    {
      None,
      Rain,
      Thunderstorm,
      Snow,
    }
  }
}
