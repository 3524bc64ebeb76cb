// Stand-in for the game PEAK (its own classes, no namespace): the character with its statuses and
// afflictions, the item database, campfires, luggage, the map's biomes, sound and language settings,
// and the interaction interfaces that the game's interaction code calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using Zorro.Core;

public class Character : MonoBehaviour
{
    /// <summary>The local player's character: the first one made while none is alive.</summary>
    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    public bool IsLocal => this == localCharacter;

    private void Awake()
    {
        refs.afflictions = gameObject.AddComponent<CharacterAfflictions>();
        refs.afflictions.character = this;
        if (localCharacter == null) localCharacter = this;
    }

    public void AddExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(data.extraStamina + amount);

    public void DieInstantly() => data.dead = true;
}

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public bool isSkeleton;
    public float extraStamina;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
}

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Poison, Curse, Drowsy }

    public Character character;
    public List<Affliction> afflictionList = new List<Affliction>();
    private readonly float[] _statuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    /// <summary>Adds to a status (0..1); refuses a reduction without allowReduce and any status of a skeleton
    /// without ignoreSkeleton.</summary>
    public bool AddStatus(STATUSTYPE statusType, float amount, bool sync = true, bool fromRPC = false, bool allowReduce = false,
        bool fromSelf = false, bool ignoreSkeleton = false)
    {
        if (amount < 0f && !allowReduce) return false;
        if (character != null && character.data.isSkeleton && !ignoreSkeleton) return false;
        _statuses[(int)statusType] = Mathf.Clamp01(_statuses[(int)statusType] + amount);
        return true;
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => _statuses[(int)statusType];

    public void AddAffliction(Affliction affliction) => afflictionList.Add(affliction);
}

public abstract class Affliction
{
    public float totalTime;
}

public class Affliction_InfiniteStamina : Affliction { }
public class Affliction_FasterBoi : Affliction { }
public class Affliction_LowGravity : Affliction { }
public class Affliction_Blind : Affliction { }
public class Affliction_Chaos : Affliction { }

/// <summary>Item rarities in rising order.</summary>
public enum Rarity { Common, Uncommon, Rare, Mythic, Legendary, Exotic, Cosmic }

[Flags]
public enum SpawnPool { None = 0, Luggage = 1, Ground = 2 }

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

public class Item : MonoBehaviour { }

public class LootData : MonoBehaviour
{
    public Rarity Rarity;
    public SpawnPool spawnLocations;
    public bool banInSolo;
}

public class Campfire : MonoBehaviour { }

public class Luggage : MonoBehaviour { }

public class MapHandler : Singleton<MapHandler>
{
    public MapSegment[] segments = new MapSegment[0];
}

public class MapSegment
{
    public GameObject segmentParent;
}

public static class Ascents
{
    public static int currentAscent;
}

public class SFX_Player : MonoBehaviour
{
    public AudioMixerGroup defaultMixerGroup;
}

public class StaticReferences : SingletonAsset<StaticReferences>
{
    public AudioMixerGroup masterMixerGroup;
}

public class LocalizedText : MonoBehaviour
{
    public enum Language { English, French, German }

    public static Language CURRENT_LANGUAGE = Language.English;
}

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public interface IInteractibleConstant : IInteractible
{
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
    bool holdOnFinish { get; }
}
