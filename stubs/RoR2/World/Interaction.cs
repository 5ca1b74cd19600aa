// Stand-in for the game's interactions: an Interactor (on a body) uses an interactable object; a
// GenericInteraction fires its onActivation event for the user; SceneExitController (a portal)
// takes the run to its destination once used.
using System;
using UnityEngine;
using UnityEngine.Events;

namespace RoR2
{
    public enum Interactability
    {
        Disabled,
        Available
    }

    public partial interface IInteractable
    {
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }

    public partial class Interactor : MonoBehaviour
    {
        // Uses the first interactable component of the object when it is available to this user.
        public void AttemptInteraction(GameObject interactableObject)
        {
            if (!interactableObject)
                return;
            foreach (var behaviour in interactableObject.GetComponents<MonoBehaviour>())
            {
                if (behaviour is IInteractable interactable && behaviour.enabled)
                {
                    if (interactable.GetInteractability(this) == Interactability.Available)
                        interactable.OnInteractionBegin(this);
                    return;
                }
            }
        }
    }

    public partial class GenericInteraction : MonoBehaviour, IInteractable
    {
        [Serializable]
        public partial class InteractorUnityEvent : UnityEvent<Interactor>
        {
        }

        public Interactability interactability = Interactability.Available;
        public string contextToken;
        public InteractorUnityEvent onActivation = new InteractorUnityEvent();

        public Interactability GetInteractability(Interactor activator) => interactability;

        public void OnInteractionBegin(Interactor activator) => onActivation.Invoke(activator);
    }

    // A portal: used through its GenericInteraction, it teleports out and then advances the run to
    // destinationScene, or to the run's next stage when useRunNextStageScene is set.
    public partial class SceneExitController : MonoBehaviour
    {
        public enum ExitState
        {
            Idle,
            TeleportOut,
            Finished
        }

        public bool useRunNextStageScene;
        public SceneDef destinationScene;
        public bool portalUsedAfterTeleporterEventFinish;
        public float teleportOutDuration = 1f;

        [NonSerialized]
        public ExitState exitState;
        float stateAge;

        void Awake()
        {
            var interaction = GetComponent<GenericInteraction>();
            if (interaction)
                interaction.onActivation.AddListener(_ => Begin());
        }

        public void Begin()
        {
            if (exitState == ExitState.Idle)
                SetState(ExitState.TeleportOut);
        }

        public void SetState(ExitState newState)
        {
            exitState = newState;
            stateAge = 0f;
            if (newState != ExitState.Finished)
                return;
            var destination = useRunNextStageScene && Run.instance ? Run.instance.nextStageScene : destinationScene;
            if (Run.instance && destination)
                Run.instance.AdvanceStage(destination);
        }

        void FixedUpdate()
        {
            stateAge += Time.fixedDeltaTime;
            if (exitState == ExitState.TeleportOut && stateAge >= teleportOutDuration)
                SetState(ExitState.Finished);
        }
    }
}
