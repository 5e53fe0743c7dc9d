// Stand-in for the game that CharmCore is loaded into, which can't be had here: the classes and
// fields that CharmCore touches, the methods that it patches, called from where the game calls
// them, and GameScene, the game's own setting up of a player, the HUD and a level.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class SemiFunc
{
    public static bool IsMultiplayer()
    {
        return PhotonNetwork.InRoom;
    }

    public static bool IsMasterClientOrSingleplayer()
    {
        return !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    }

    public static bool RunIsLevel()
    {
        return RunManager.instance != null && RunManager.instance.levelIsLevel;
    }

    public static bool RunIsTutorial()
    {
        return RunManager.instance != null && RunManager.instance.levelIsTutorial;
    }

    // True for a call that the master sent, and always in a single-player game.
    public static bool MasterOnlyRPC(PhotonMessageInfo info)
    {
        return !IsMultiplayer()
            || (info.Sender != null && PhotonNetwork.MasterClient != null
                && info.Sender.ActorNumber == PhotonNetwork.MasterClient.ActorNumber);
    }

    // Each [tag] becomes the prefix, the tag in capitals and the suffix.
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix)
    {
        return Regex.Replace(text, @"\[(\w+)\]", match => prefix + match.Groups[1].Value.ToUpperInvariant() + suffix);
    }

    public static int LayerMaskGetVisionObstruct()
    {
        return 1;
    }
}

public class ValuableObject : MonoBehaviour
{
    public float dollarValueOriginal;
    public float dollarValueCurrent;
    public PhysGrabObject physGrabObject;

    // A valuable starts at its full value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        dollarValueCurrent = dollarValueOriginal;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool dead;
    public PhysGrabObjectImpactDetector impactDetector;

    public void DestroyPhysGrabObject()
    {
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public ValuableObject valuableObject;
    public int breakLevelLight = 2;

    // Played at once alone, and for everyone by RPC in a room.
    public void Break(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        if (!SemiFunc.IsMultiplayer())
        {
            BreakRPC(valueLost, _contactPoint, breakLevel, _loseValue, new PhotonMessageInfo());
        }
        else
        {
            GetComponent<PhotonView>().RPC("BreakRPC", RpcTarget.All, valueLost, _contactPoint, breakLevel, _loseValue);
        }
    }

    // Loses the value and plays the break; under 15% of its original value the object breaks.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue, PhotonMessageInfo _info)
    {
        if (_loseValue && valuableObject != null)
        {
            valuableObject.dollarValueCurrent -= valueLost;
        }
        Console.WriteLine("Break effect played: " + name + ", level " + breakLevel);
        if (valuableObject != null && valuableObject.dollarValueCurrent < valuableObject.dollarValueOriginal * 0.15f)
        {
            DestroyObject(true, false);
        }
    }

    public void DestroyObject(bool effects, bool silent)
    {
        GetComponent<PhysGrabObject>().dead = true;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public PhotonView photonView;
    public bool deadSet;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public bool isMenuAvatar;
    public bool godMode;
    public float invincibleTimer;
    public PhotonView photonView;
    public PlayerAvatar playerAvatar;

    // Only a hit that lands on the owner's living player in the main game state takes health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByHeal = false)
    {
        if (isMenuAvatar || damage <= 0 || godMode || invincibleTimer > 0f
            || (SemiFunc.IsMultiplayer() && !photonView.IsMine)
            || playerAvatar == null || playerAvatar.deadSet
            || GameDirector.instance.currentState != GameDirector.gameState.Main)
        {
            return;
        }
        health = Math.Max(health - damage, 0);
    }

    public void InvincibleSet(float time)
    {
        invincibleTimer = time;
    }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        Load,
        Main,
    }

    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    public gameState currentState;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;

    public bool levelIsLevel;
    public bool levelIsTutorial;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;
}

public class EnemyDirector : MonoBehaviour
{
    // The game places the level's enemies here; there are none in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public Image inventoryIcon;
    public TextMeshProUGUI noItem;

    private void Update()
    {
        UpdateUI();
    }

    // The game draws the spot's item here; nothing is drawn in this stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateUI()
    {
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;

    // The item text on screen.
    public string shownText = string.Empty;

    public void ItemInfoText(Component item, string message, bool enemy)
    {
        shownText = message;
    }
}

// What the game sets up on its own: the directors, the local player, the HUD's pocket slots, the
// valuables' prefabs and the levels.
public static class GameScene
{
    private static EnemyDirector enemyDirector;

    // The local player is actor 1 with view id 1; the HUD has three slots on an overlay canvas.
    public static PlayerAvatar Load()
    {
        GameDirector.instance = new GameObject("Game Director").AddComponent<GameDirector>();
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        RunManager.instance = new GameObject("Run Manager").AddComponent<RunManager>();
        LevelGenerator.Instance = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        PhysGrabber.instance = new GameObject("Phys Grabber").AddComponent<PhysGrabber>();
        ItemInfoUI.instance = new GameObject("Item Info").AddComponent<ItemInfoUI>();
        PlayerAvatar.instance = AddPlayer(1);
        var hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas)).transform;
        for (var index = 0; index < 3; index++)
        {
            var spot = new GameObject("Inventory Spot " + index, typeof(RectTransform), typeof(InventorySpot));
            var rect = (RectTransform)spot.transform;
            rect.SetParent(hud, false);
            rect.sizeDelta = new Vector2(50f, 100f);
            rect.anchoredPosition = new Vector2(100f + 60f * index, 60f);
            var inventorySpot = spot.GetComponent<InventorySpot>();
            inventorySpot.inventorySpotIndex = index;
            inventorySpot.inventoryIcon = AddChild<Image>(rect, "Icon");
            inventorySpot.noItem = AddChild<TextMeshProUGUI>(rect, "No Item");
            inventorySpot.noItem.text = (index + 1).ToString();
        }
        return PlayerAvatar.instance;
    }

    // Another player's avatar, owned by that actor, with the actor number as its view id.
    public static PlayerAvatar AddPlayer(int actorNumber)
    {
        var player = new GameObject("Player " + actorNumber, typeof(PhotonView), typeof(PlayerAvatar), typeof(PlayerHealth));
        var view = player.GetComponent<PhotonView>();
        view.ViewID = actorNumber;
        view.OwnerActorNr = actorNumber;
        var avatar = player.GetComponent<PlayerAvatar>();
        avatar.photonView = view;
        var health = player.GetComponent<PlayerHealth>();
        health.photonView = view;
        health.playerAvatar = avatar;
        GameDirector.instance.PlayerList.Add(avatar);
        return avatar;
    }

    // A valuable's prefab, kept by Resources under that path and named after its last part.
    public static GameObject AddValuablePrefab(string path, float value)
    {
        var prefab = new GameObject(path.Substring(path.LastIndexOf('/') + 1), typeof(PhotonView),
            typeof(ValuableObject), typeof(PhysGrabObject), typeof(PhysGrabObjectImpactDetector));
        var valuable = prefab.GetComponent<ValuableObject>();
        valuable.dollarValueOriginal = value;
        valuable.physGrabObject = prefab.GetComponent<PhysGrabObject>();
        valuable.physGrabObject.impactDetector = prefab.GetComponent<PhysGrabObjectImpactDetector>();
        valuable.physGrabObject.impactDetector.valuableObject = valuable;
        Resources.Add(path, prefab);
        return prefab;
    }

    // The level is generated and its enemy director starts on the next frame.
    public static void StartLevel()
    {
        RunManager.instance.levelIsLevel = true;
        LevelGenerator.Instance.Generated = true;
        enemyDirector = new GameObject("Enemy Director").AddComponent<EnemyDirector>();
    }

    public static void EndLevel()
    {
        RunManager.instance.levelIsLevel = false;
        LevelGenerator.Instance.Generated = false;
        UnityEngine.Object.Destroy(enemyDirector != null ? enemyDirector.gameObject : null);
    }

    private static T AddChild<T>(Transform parent, string name) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent, false);
        return child.GetComponent<T>();
    }
}
