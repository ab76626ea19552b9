// The start: does the host's part on the stand-ins and no more. As the mod loader, it loads the
// game's types and adds the plug-in to a kept GameObject; as the game, it plays out players,
// enemies and their sounds on two maps, running frames between events so the voice channel frees.
// The game folder is the current directory: run it from example/.
using System;
using System.Linq;
using JalvoRia;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

internal static class Program
{
    private static void Main(string[] args)
    {
        string[] names = args.Length > 0 ? args : new[] { "Cleanup Crew", "Headman", "Wanderer" };

        Console.WriteLine($"[host] game types loaded from {typeof(EnemyParent).Assembly.GetName().Name}");
        var loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        loader.AddComponent<ZenvefenSoundsPlugin>();

        Console.WriteLine("[host] map 1");
        SpawnLocalPlayer();
        EnemyHunter hunter = HuntsmanWalksIn(1001);
        Console.WriteLine("[host] the Huntsman shoots");
        hunter.ShootRPC();
        hunter.soundShoot.Play(hunter.transform.position);
        Run(3f);

        int viewId = 2001;
        foreach (string name in names)
        {
            EnemyParent enemy = SpawnEnemy(name, viewId++);
            EnemyMelee melee = enemy.gameObject.GetComponentsInChildren<EnemyMelee>(true)[0];
            Console.WriteLine($"[host] {name} plays its hurt sound");
            melee.soundHurt.Play(melee.transform.position);
            Run(0.5f);
            Console.WriteLine($"[host] {name} plays its attack sound");
            melee.soundAttack.Play(melee.transform.position);
            Run(3f);
            EnemyBombThrowerHead head = enemy.gameObject.GetComponentsInChildren<EnemyBombThrowerHead>(true).FirstOrDefault();
            if (head == null) continue;
            Console.WriteLine($"[host] the head of {name} laughs");
            head.soundLaugh.Play(head.transform.position);
            Run(3f);
        }

        Console.WriteLine("[host] map 2");
        SceneManager.LoadScene("Map 2");
        SpawnLocalPlayer();
        hunter = HuntsmanWalksIn(1002);

        Console.WriteLine("[host] the plug-in is destroyed");
        UnityEngine.Object.Destroy(loader);
        Run(3f);
        Console.WriteLine("[host] the Huntsman shoots after the shutdown");
        hunter.ShootRPC();
        hunter.soundShoot.Play(hunter.transform.position);
        Run(1f);
        Console.WriteLine("[host] done");
    }

    private static void Run(float seconds)
    {
        for (float t = 0f; t < seconds; t += 0.1f) Engine.Frame(0.1f);
    }

    private static void SpawnLocalPlayer()
    {
        new GameObject("Player").AddComponent<PlayerAvatar>().isLocal = true;
        Run(0.5f);
    }

    // The Huntsman is an EnemyParent named "Huntsman" with an EnemyHunter child; it walks in
    // from 40 m to 5 m in front of the player.
    private static EnemyHunter HuntsmanWalksIn(int viewId)
    {
        var root = new GameObject("Huntsman");
        var body = new GameObject("Hunter");
        body.transform.SetParent(root.transform, false);
        PhotonView view = body.AddComponent<PhotonView>();
        view.ViewID = viewId;
        EnemyHunter hunter = body.AddComponent<EnemyHunter>();
        hunter.photonView = view;
        root.AddComponent<EnemyParent>();
        for (float z = 40f; z >= 5f; z -= 5f)
        {
            root.transform.position = new Vector3(0f, 0f, z);
            Console.WriteLine($"[host] the Huntsman is {z:0} m away");
            Run(1f);
        }
        return hunter;
    }

    // An enemy as the game builds one: its melee behaviour (and, for the Cleanup Crew, its head)
    // in children, its EnemyParent and network id on the root, 8 m in front of the player.
    private static EnemyParent SpawnEnemy(string name, int viewId)
    {
        var root = new GameObject(name);
        root.transform.position = new Vector3(0f, 0f, 8f);
        var body = new GameObject(name + " body");
        body.transform.SetParent(root.transform, false);
        body.AddComponent<EnemyMelee>();
        if (name.IndexOf("cleanup", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var head = new GameObject(name + " head");
            head.transform.SetParent(root.transform, false);
            head.AddComponent<EnemyBombThrowerHead>();
        }
        root.AddComponent<PhotonView>().ViewID = viewId;
        EnemyParent enemy = root.AddComponent<EnemyParent>();
        Run(0.5f);
        return enemy;
    }
}
