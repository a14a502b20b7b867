// Stand-in for the game's valuables (global namespace): the valuable object and its volumes and
// prop switches, and the valuables with states a late joiner must be shown (blender, jackhammer,
// music instrument, scale, egg, dynamite, zero-gravity crystal, gumball, wizard broom).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public class ValuableObject : MonoBehaviourPun
{
    public bool discovered;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscoverRPC() { discovered = true; }

    public ValuableVolume.Type volumeType;

    public Vector3 spawnPosition;

    public bool dollarValueSet;

    public float dollarValueCurrent;

}

public class ValuableDiscoverCustom : MonoBehaviourPun
{
    public bool discovered;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DiscoverRPC() { discovered = true; }
}

public class ValuableVolume : MonoBehaviour {

    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }

    public Type VolumeType;

    public Collider[] OverlapBoxCheck(int _layerMask)

    {

        var box = GetComponent<BoxCollider>();

        var size = box != null ? box.size : Vector3.one;

        return Physics.OverlapCapsule(transform.position - Vector3.up * (size.y / 2f), transform.position + Vector3.up * (size.y / 2f), Mathf.Max(size.x, size.z) / 2f, _layerMask, QueryTriggerInteraction.Ignore);

    }

}
public class ValuablePropSwitch : MonoBehaviour {
    public GameObject ValuableParent, PropParent;
    public bool SetupComplete;
    public void SetValuableActive(bool _active) { ValuableParent.SetActive(_active); PropParent.SetActive(!_active); }
}
public class ValuableTray : MonoBehaviour {
    public int dropped = -1;
    public List<GameObject> trayThings = new List<GameObject>();
    [PunRPC] public void UpdateDropAmountRPC(int _amount) { dropped = _amount; }
}

public class BlenderValuable : MonoBehaviourPun
{
    public enum States { Full, Running, Exploding, Explode, Spawning, FinishedSpawning, Empty }
    public States currentState;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStateRPC(States state, PhotonMessageInfo _info) { currentState = state; }

    public Transform cap, money, moneyBot, billSoup, explosionCenter, blade;

    public GameObject capCollider;

}

public class JackhammerValuable : MonoBehaviourPun
{
    public enum States { Idle, Active }
    public States currentState;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStateRPC(States state) { currentState = state; }
}

public class ValuableMusicInstrument : MonoBehaviourPun
{
    public enum State { Idle, Attached }
    public State currentState;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStateRPC(State state, int _playerViewID) { currentState = state; attachedPlayer = PhotonView.Find(_playerViewID)?.GetComponent<PlayerAvatar>(); }

    public PlayerAvatar attachedPlayer;

}

public class ValuableScale : MonoBehaviourPun
{
    public enum State { Healthy, Weighing, Weighed, Dead }
    public State currentState;

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStateRPC(State _state) { currentState = _state; }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeightRPC(float _weightValue, int _weightUnit) { }
}

public class ValuableEgg : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode() { }

    public enum EggState { Idle, SitRustle, Crack, UnCrack, Hatch }

    public EggState currentState;

    [PunRPC] public void SetStateRPC(EggState _state) { currentState = _state; }

}

public class ValuableDesertExplosiveTowerDynamite : MonoBehaviourPun
{
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExplodeRPC(PhotonMessageInfo _info) { }

    public EnemyBangFuse enemyBangFuse;

    [PunRPC] public void StandaloneSetupRPC(float _fuseSpeed) { }

}

public class ValuableDesertZeroGravCrystal : MonoBehaviourPun
{
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CrystalZeroGravityAffectRPC(float _time) { }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerZeroGravityAffectRPC(int _playerViewID, float _time) { }

    public float lingerTime = 10f;

}

public class GumballValuable : MonoBehaviourPunCallbacks
{
    public override void OnPlayerLeftRoom(Player otherPlayer) => CheckForLeftPlayers();

    /// <summary>Drops the eye line and sight flags of each player who is gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckForLeftPlayers()
    {
        for (int i = hypnosisLines.Count - 1; i >= 0; i--)
        {
            if (hypnosisLines[i].GetComponent<EyeLines>().target != null) continue;
            Destroy(hypnosisLines[i]);
            hypnosisLines.RemoveAt(i); playerInSight.RemoveAt(i); previouslySeenList.RemoveAt(i);
        }
    }

    public List<bool> playerInSight = new List<bool>();

    public List<bool> previouslySeenList = new List<bool>();

    public List<GameObject> hypnosisLines = new List<GameObject>();

    public GameObject hypnosisLine;

    public Transform HypnosisLinesParenTransform;

}

public class WizardBroomValuable : MonoBehaviourPun
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrapActivate() { trapTriggered = true; }

    public bool trapTriggered;

    public GameObject box, broom;

}

public class FireExtinguisherValuable : MonoBehaviourPun
{
    public enum States { Idle, Sprayed }
    public States currentState;
    [PunRPC] public void SetStateRPC(States _state) { currentState = _state; }
}

public class FlamethrowerValuable : MonoBehaviourPun
{
    public enum States { Idle, Sprayed }
    public States currentState;
    [PunRPC] public void SetStateRPC(States _state) { currentState = _state; }
}

public class PhoneValuable : MonoBehaviourPun { [PunRPC] public void SetRingRPC(bool _ring) { }

    public bool phoneRinging;

}
public class ValuableCocktail : MonoBehaviourPun { [PunRPC] public void SpillCocktailRPC() { }
    public bool isSpilled;
}
public class ValuableCauldronBox : MonoBehaviourPun { [PunRPC] public void TrapActivateRPC() { }
    public bool trapTriggered;
}
public class Cauldron : MonoBehaviourPun { [PunRPC] public void CookStartRPC() { }
    public bool cauldronActive;
    public float explosionTimer;
}

public class ValuableArcticSnowBike : MonoBehaviourPun
{
    public enum State { Idle, Drive }
    public State currentState;
    [PunRPC] public void SetStateRPC(int _state) { currentState = (State)_state; }
}

public class ValuableDesertGolfcart : MonoBehaviourPun
{
    public enum State { Idle, Drive }
    public State currentState;
    [PunRPC] public void SetStateRPC(int _state) { currentState = (State)_state; }
}

public class ValuableCar : MonoBehaviourPun
{
    public enum State { Idle, Drive }
    public State currentState;
    [PunRPC] public void UpdateStateRPC(int _state) { currentState = (State)_state; }
}

public class ValuableHorseOnWheels : MonoBehaviourPun
{
    public enum State { Idle, Roll }
    public State currentState;
    [PunRPC] public void UpdateStateRPC(int _state) { currentState = (State)_state; }
}

public class ValuablePlane : MonoBehaviourPun
{
    public enum State { Idle, Fly }
    public State currentState;
    [PunRPC] public void UpdateStateRPC(int _state) { currentState = (State)_state; }
}

public class ValuableDesertBirdCage : MonoBehaviourPun
{
    public enum State { Caged, Free }
    [PunRPC] public void StateSetRPC(State _state) { stateCurrent = _state; }

    public State stateCurrent;

}
