// Stand-in for the game's enemies (global namespace): the enemy director and the enemies whose
// states a late joiner must be shown, with their vision and on-screen components.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

/// <summary>
/// In this stub the enemy classes mostly just hold public fields. EnemyDirector.Awake sets the
/// static instance. Enemy.PlayerAdded passes a player's view id to the EnemyVision and
/// EnemyOnScreen on the same object, and each records it as false. IsBig, RouletteGoingOn and
/// EyeLines.InitializeLine only read or set a field. SetHeadRPC, TransformSmallToBigRPC,
/// SpawnBalloonRPC, EnemyBangFuse.Update and the OnEnable methods have empty bodies.
/// </summary>
public class EnemyDirector : MonoBehaviourPun
{
    public static EnemyDirector instance;
    void Awake() => instance = this;

    public List<string> debugNoVision = new List<string>();

    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

}

public class EnemyVision : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }

    public Dictionary<int, bool> VisionsTriggered = new Dictionary<int, bool>();

    public void PlayerAdded(int _photonId) { VisionsTriggered[_photonId] = false; }

}
public class EnemyOnScreen : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void OnEnable() { }
    public Dictionary<int, bool> OnScreenPlayer = new Dictionary<int, bool>();
    public void PlayerAdded(int _photonId) { OnScreenPlayer[_photonId] = false; }
}

public class EnemyBang : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void SetHeadRPC(int _index) { }

    public GameObject[] headObjects = new GameObject[0];

    public EnemyBangAnim anim;

}

public class EnemyBangFuse : MonoBehaviour { [MethodImpl(MethodImplOptions.NoInlining)] public void Update() { }

    public bool standalone;

    public float standaloneFuseSpeed, standaloneFuseLerp;

}

public class EnemyElsa : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void TransformSmallToBigRPC() { }

    public bool isBig;

    public bool IsBig() => isBig;

}

public class EnemyBirthdayBoy : MonoBehaviourPun
{
    [PunRPC] [MethodImpl(MethodImplOptions.NoInlining)] public void SpawnBalloonRPC(Vector3 _keyPos, Vector3 _position, Vector3 _scale, float _speed) { }

    public EnemyBirthdayBoyAnim anim;

    public Dictionary<Vector3, GameObject> balloons = new Dictionary<Vector3, GameObject>();

}

public class EnemyOogly : MonoBehaviourPun
{
    public enum State { Idle, Chase, Chase180Delay, ChaseLaugh12, Attack }
    public State currentState;

    public PlayerAvatar targetPlayer;

}

public class EnemySlowMouth : MonoBehaviourPun
{
    public enum State { Idle, TargetPlayer, Chase, Charge, Attach, AttachHoldStill, Detach, Close }
    public State currentState;

    public PlayerAvatar playerTarget;

}

public class EnemySpinny : MonoBehaviourPun
{
    public enum State { Idle, Jump, JumpLand, JumpCooldown, Charge, ChargeCooldown, Stuck, Hurt }
    public State currentState;

    public PlayerAvatar playerTarget;

    public int extraSpins;

    public float targetAngleDegrees;

    public bool rouletteGoingOn;

    public bool RouletteGoingOn() => rouletteGoingOn;

}

public class Enemy : MonoBehaviourPun
{
    /// <summary>Adds the player to the enemy's vision and on-screen tracking.</summary>
    public void PlayerAdded(int _photonId)
    {
        GetComponent<EnemyVision>()?.PlayerAdded(_photonId);
        GetComponent<EnemyOnScreen>()?.PlayerAdded(_photonId);
    }

    public float FreezeTimer;

}

public class EnemyParent : MonoBehaviourPun {

    public Enemy Enemy;

    public bool Spawned = true;

}
public class EnemyRigidbody : MonoBehaviourPun {
    public bool grabbed;
}
public class EnemyBombThrower : MonoBehaviourPun {
    public bool headGrown = true;
}
public class EnemyHeadGrabber : MonoBehaviourPun {
    public bool topColliderActive, headTargetActive;
    public PlayerDeathHead headTarget;
}
public class EnemyHeartHugger : MonoBehaviourPun {
    public int networkTargetViewID = -1;
}
public class EnemyShadow : MonoBehaviourPun {
    public PlayerAvatar playerTarget;
}
public class EnemySnatcher : MonoBehaviourPunCallbacks { }
public class EnemyTick : MonoBehaviourPun {
    public float syncedHealth;
    public bool bloatColliderActive;
}
public class BirthdayBoyBalloon : MonoBehaviour {
    public Transform moveTransform;
    public float randomSpeed;
}
public class Larva : MonoBehaviourPunCallbacks { }
public class LarvaPimpleSpawner : MonoBehaviourPunCallbacks { }
public class EyeLines : MonoBehaviour {
    public PlayerAvatar target;
    public void InitializeLine(PlayerAvatar _player) { target = _player; }
}

public class EnemyCeilingEye : MonoBehaviourPun
{
    public enum State { Idle, Attack }
    public State currentState;

    public PlayerAvatar targetPlayer;

}

public class EnemyBangAnim : MonoBehaviour { public Sound soundIdleBreaker; }
public class EnemyBirthdayBoyAnim : MonoBehaviour { public PlayerAvatar lookTarget; }
