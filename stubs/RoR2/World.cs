// Stand-in for the game's world around the bodies: Run (with its stopwatch), local users, the camera rig, HUD and menu
// holders (RoR2.UI), InstanceTracker, the target Indicator, LegacyResourcesAPI, and small holders the plug-in only names.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    // The host adds one to a GameObject to start a run; the plug-in sets and reads its stopwatch pause.
    public class Run : MonoBehaviour
    {
        public static Run instance { get; private set; }
        public bool NetworkisRunStopwatchForcePaused { get; private set; }
        public void SetForcePauseRunStopwatch(bool paused) => NetworkisRunStopwatchForcePaused = paused;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
    }

    // A player at this machine: the master it plays, whether its pause menu is open, and its menu event system.
    public class LocalUser
    {
        public CharacterMaster cachedMaster;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public UI.PauseScreenController pauseScreenController;
        public UI.MPEventSystem eventSystem;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = users.AsReadOnly();
        public static LocalUser AddUser(CharacterMaster master)
        {
            var user = new LocalUser { cachedMaster = master };
            users.Add(user);
            return user;
        }
        public static void ClearUsers() => users.Clear();
    }

    // Keeps its "Scene Camera" 6 m behind and 1.5 m above the target body, looking along the body's aim.
    public class CameraRigController : MonoBehaviour
    {
        public CharacterBody targetBody;
        public LocalUser localUserViewer;
        public Camera sceneCam;
        void Awake()
        {
            var camera = new GameObject("Scene Camera");
            camera.transform.SetParent(transform, false);
            sceneCam = camera.AddComponent<Camera>();
        }
        void LateUpdate()
        {
            if (!targetBody) return;
            Vector3 aim = targetBody.inputBank.aimDirection;
            sceneCam.transform.SetPositionAndRotation(targetBody.corePosition - aim * 6f + Vector3.up * 1.5f, Util.QuaternionSafeLookRotation(aim));
        }
    }

    public static class RoR2Application
    {
        public static bool isModded;
    }

    // Nothing here registers instances, so every list is empty.
    public static class InstanceTracker
    {
        public static List<T> GetInstancesList<T>() => new List<T>();
    }

    // Shows a copy of the visualizer prefab on the target transform while active.
    public class Indicator
    {
        readonly GameObject prefab;
        GameObject instance;
        Transform target;
        bool shown;
        public Indicator(GameObject owner, GameObject visualizerPrefab) { prefab = visualizerPrefab; }
        public Transform targetTransform { set { target = value; Refresh(); } }
        public bool active { set { shown = value; Refresh(); } }
        void Refresh()
        {
            if (!shown || !target)
            {
                if (instance) Object.Destroy(instance);
                instance = null;
                return;
            }
            if (!instance) instance = Object.Instantiate(prefab);
            if (instance.transform.parent != target) instance.transform.SetParent(target, false);
        }
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : Object => Addressables.LoadAssetAsync<T>(path).Result;
    }

    // Holders the plug-in only names: it pauses directors and rigidbody motors and swaps in an empty item display set.
    public class CombatDirector : MonoBehaviour { }
    public class RigidbodyMotor : MonoBehaviour { }
    public class ItemDisplayRuleSet : ScriptableObject
    {
        public struct KeyAssetRuleGroup { }
        public KeyAssetRuleGroup[] keyAssetRuleGroups;
    }
}

namespace RoR2.UI
{
    // Nothing here makes one, so the list stays empty.
    public class HUD : MonoBehaviour
    {
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new List<HUD>().AsReadOnly();
        public GameObject targetBodyObject;
        public HealthBar healthBar;
        public BuffDisplay buffDisplay;
    }
    public class HealthBar : MonoBehaviour { }
    public class BuffDisplay : MonoBehaviour { }
    public class PauseScreenController : MonoBehaviour { }

    public class MPEventSystem : MonoBehaviour
    {
        public bool isCursorVisible;
    }

    public static class MPEventSystemManager
    {
        public static MPEventSystem kbmEventSystem;
    }
}

