// The host's part, shared by the example and the tests: what the game and BepInEx do around the
// plugins (load plugins, start a run, add a player, load a scene, advance frames, press a key,
// interact, hit, save and load a run).
using BepInEx.Bootstrap;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using System;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

public static class Host
{
    private static string configRoot;

    /// <summary>A fresh game as the server: its content, then the plugins in dependency order, then the content load.</summary>
    public static void LoadPlugins(params Type[] plugins)
    {
        Detours.Reset();
        EngineLoop.Reset();
        NetworkServer.Reset();
        Chainloader.Reset();
        R2API.ContentAddition.Reset();
        R2API.RecalculateStatsAPI.Reset();
        Run.Reset();
        Stage.Reset();
        GlobalEventManager.Reset();
        CharacterBody.Reset();
        ProperSave.SaveFile.Reset();
        PlayerCharacterMasterController.instances.Clear();
        LocalUserManager.readOnlyLocalUsersList.Clear();
        RoR2.ContentManagement.ContentManager.loadSteps.Clear();
        RoR2Application.onLoad = null;
        UnityEngine.AddressableAssets.Addressables.assets.Clear();
        Language.strings.Clear();
        Chat.log.Clear();
        LogOutput.Lines.Clear();
        NetworkModCompatibilityHelper.networkModList = new string[0];
        // Each game gets its own config folder; the previous game's is removed.
        if (configRoot != null && Directory.Exists(configRoot)) Directory.Delete(configRoot, true);
        configRoot = Path.Combine(Path.GetTempPath(), "BepInEx-" + Guid.NewGuid().ToString("N"));
        BepInEx.Paths.ConfigPath = Path.Combine(configRoot, "config");
        Util.rng = new System.Random(1);
        NetworkServer.active = true;
        RoR2Application.CreateGameContent();
        var managers = new GameObject("Managers");
        UnityEngine.Object.DontDestroyOnLoad(managers);
        managers.AddComponent<GlobalEventManager>();
        managers.AddComponent<ProjectileManager>();
        Chainloader.Load(plugins);
        RoR2Application.LoadContent();
    }

    public static Run StartRun()
    {
        var run = new GameObject("Run");
        UnityEngine.Object.DontDestroyOnLoad(run);
        Run added = run.AddComponent<Run>();
        Frames(1);
        return added;
    }

    public static void EndRun()
    {
        if (Run.instance) UnityEngine.Object.Destroy(Run.instance.gameObject);
    }

    /// <summary>A player with a client connection; the first one is the host's own local user.</summary>
    public static PlayerCharacterMasterController AddPlayer(string name)
    {
        var master = new GameObject(name);
        UnityEngine.Object.DontDestroyOnLoad(master);
        master.AddComponent<Inventory>();
        var connection = new NetworkConnection { connectionId = NetworkServer.connections.Count };
        NetworkServer.connections.Add(connection);
        NetworkUser user = master.AddComponent<NetworkUser>();
        user.id = new NetworkUserId { value = 76561190000000000UL + (ulong)connection.connectionId, strValue = "", subId = 0 };
        user.connectionToClient = connection;
        PlayerCharacterMasterController player = master.AddComponent<PlayerCharacterMasterController>();
        player.networkUser = user;
        CharacterMaster characterMaster = master.AddComponent<CharacterMaster>();
        characterMaster.teamIndex = TeamIndex.Player;
        user.master = characterMaster;
        if (LocalUserManager.readOnlyLocalUsersList.Count == 0) LocalUserManager.readOnlyLocalUsersList.Add(new LocalUser { cachedMaster = characterMaster });
        SpawnBody(characterMaster, Vector3.zero);
        Frames(1);
        return player;
    }

    /// <summary>A body for a master (or a masterless-looking monster when master is not a player's).</summary>
    public static CharacterBody SpawnBody(CharacterMaster master, Vector3 position)
    {
        var gameObject = new GameObject(master.name + "Body");
        gameObject.transform.position = position;
        CharacterBody body = gameObject.AddComponent<CharacterBody>();
        body.master = master;
        gameObject.AddComponent<HealthComponent>();
        gameObject.AddComponent<Interactor>();
        gameObject.AddComponent<CharacterMotor>();
        gameObject.AddComponent<TeamComponent>().teamIndex = master.teamIndex;
        return body;
    }

    /// <summary>An enemy with its own master and inventory.</summary>
    public static CharacterBody AddMonster(Vector3 position, float health = 100f)
    {
        var master = new GameObject("Monster");
        master.AddComponent<Inventory>();
        master.AddComponent<CharacterMaster>().teamIndex = TeamIndex.Monster;
        CharacterBody body = SpawnBody(master.GetComponent<CharacterMaster>(), position);
        body.healthComponent.health = body.healthComponent.fullHealth = health;
        Frames(1);
        return body;
    }

    public static CharacterBody Body(PlayerCharacterMasterController player) => player.master.GetBody();

    /// <summary>Loads a scene; a single load is a new stage, with a floor, the players' bodies and the stage start.</summary>
    public static void LoadScene(string name, LoadSceneMode mode = LoadSceneMode.Single)
    {
        if (mode == LoadSceneMode.Single && Run.instance && SceneManager.GetActiveScene().name != null) Run.instance.stageClearCount++;
        SceneManager.LoadScene(name, mode);
        if (mode != LoadSceneMode.Single) return;
        var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
        floor.transform.position = new Vector3(0, -0.5f, 0);
        floor.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        foreach (PlayerCharacterMasterController player in PlayerCharacterMasterController.instances.ToArray()) SpawnBody(player.master, Vector3.zero);
        new GameObject("Stage").AddComponent<Stage>();
        Frames(1);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) EngineLoop.Frame();
    }

    public static void Seconds(float seconds) => Frames((int)Math.Ceiling(seconds / Time.deltaTime));

    /// <summary>Presses a key during one frame.</summary>
    public static void Press(KeyCode key)
    {
        EngineLoop.Press(key);
        Frames(1);
    }

    /// <summary>The player's body tries to interact; returns what the target offered that player.</summary>
    public static Interactability Interact(PlayerCharacterMasterController player, GameObject target)
    {
        Interactor interactor = Body(player).GetComponent<Interactor>();
        IInteractable interactable = target.GetComponent<IInteractable>();
        Interactability offered = interactable.GetInteractability(interactor);
        interactor.AttemptInteraction(target);
        return offered;
    }

    /// <summary>One hit from the attacker: damage, then the on-hit effects, as an attack does.</summary>
    public static void Hit(CharacterBody attacker, CharacterBody victim, float damage, float procCoefficient = 1f, bool crit = false)
    {
        var info = new DamageInfo { attacker = attacker.gameObject, damage = damage, procCoefficient = procCoefficient, crit = crit, position = victim.corePosition };
        victim.healthComponent.TakeDamage(info);
        GlobalEventManager.instance.OnHitEnemy(info, victim.gameObject);
    }

    public static ProperSave.SaveFile SaveRun() => ProperSave.SaveFile.Gather();

    /// <summary>Ends the current run, starts the saved one, and hands the file to the mods.</summary>
    public static void LoadRun(ProperSave.SaveFile file)
    {
        EndRun();
        StartRun();
        file.Load();
    }
}
