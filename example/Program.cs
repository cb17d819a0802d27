using System;
using Il2Cpp;
using TimeStop.Example;
using UnityEngine;
using UnityEngine.Rendering;

// Loads the mod, builds a scene with an enemy and a bullet in flight, stops time, resumes it, loads a
// scene and quits, printing what the mod did at each step.
var host = new Host();
GameObject enemy = Host.Ragdoll("Enemy");
StickGunManager gun = Host.Child(enemy, "Gun").AddComponent<StickGunManager>();
Rigidbody bullet = Host.Body(null, "EnemyBullet", new Vector3(0f, 0f, -40f));
bullet.gameObject.AddComponent<BulletManagerEnemy>();

void Print(string when)
{
    Console.WriteLine(when + ":");
    foreach (Rigidbody rb in (Rigidbody[])enemy.GetComponentsInChildren<Rigidbody>(true))
    {
        Console.WriteLine("  " + rb.gameObject.name + " kinematic=" + rb.isKinematic + " gravity=" + rb.useGravity + " velocity=" + rb.velocity);
    }
    Console.WriteLine("  gun isTimeStopped=" + gun.isTimeStopped + " enabled=" + gun.enabled
        + "; animator speed=" + enemy.GetComponent<Animator>().speed
        + "; audio paused=" + AudioListener.pause
        + "; gray=" + (UnityEngine.Object.FindObjectsOfType<Volume>().Length > 0)
        + "; bullet velocity=" + bullet.velocity);
}

host.Frames(5);
Print("before the stop");
host.Press(host.Right);
host.Frames(10);
Print("during the stop");
host.Press(host.Right);
Print("after the stop");
GameObject.ClearScene();
host.Mod.OnSceneWasLoaded(1, "Next");
host.Mod.OnApplicationQuit();
Console.Write("log:\n" + host.Log);
