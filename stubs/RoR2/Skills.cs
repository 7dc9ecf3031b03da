// A plain stand-in for Risk of Rain 2's skills and entity states, written so the mod runs here; not the real thing.
// A body owned by a remote client keeps two states a machine: the client's own, and the server's copy that the
// client's state becomes through OnSerialize and OnDeserialize.
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public class ViewablesCatalog
    {
        public class Node
        {
            public string name; public bool isFolder; public Node parent;
            public Node(string name, bool isFolder, Node parent = null) { this.name = name; this.isFolder = isFolder; this.parent = parent; }
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        [Serializable] public struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
        [SerializeField] internal GenericSkill[] allSkills = new GenericSkill[0];
        public int skillSlotCount => allSkills.Length;
        public GenericSkill GetSkill(int index) => allSkills[index];
        void Awake() { if (allSkills.Length == 0) allSkills = GetComponents<GenericSkill>(); }
    }

    public class GenericSkill : MonoBehaviour
    {
        [SerializeField] internal SkillFamily _skillFamily;
        public string skillName, loadoutTitleToken;
        public bool hideInCharacterSelect, hideInLoadoutSelect;
        public int stock;
        float recharge;
        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef { get; private set; }
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public EntityStateMachine stateMachine => skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;

        /// <summary>
        /// Variant 0 always becomes the base skill here; in the game a SkillFamily names its
        /// default variant through defaultVariantIndex.
        /// </summary>
        void Awake() { if (_skillFamily && _skillFamily.variants.Length > 0) SetBaseSkill(_skillFamily.variants[0].skillDef); }

        public void SetBaseSkill(SkillDef def)
        {
            skillDef = def; recharge = 0f;
            stock = def && def.fullRestockOnAssign ? maxStock : 0;
        }
        public void AddOneStock() => stock = Math.Min(maxStock, stock + 1);
        public bool ExecuteIfReady()
        {
            if (!skillDef || !skillDef.CanExecute(this)) return false;
            skillDef.OnExecute(this);
            return true;
        }

        void FixedUpdate()
        {
            if (!skillDef || !GetComponent<CharacterBody>().hasAuthority || stock >= maxStock || skillDef.rechargeStock <= 0) { recharge = 0f; return; }
            recharge += Time.fixedDeltaTime;
            if (recharge < skillDef.baseRechargeInterval) return;
            recharge = 0f;
            stock = Math.Min(maxStock, stock + skillDef.rechargeStock);
        }
    }

    public struct SerializableEntityStateType
    {
        public Type stateType;
        public SerializableEntityStateType(Type stateType) { this.stateType = stateType; }
        public EntityState Instantiate() => stateType == null ? null : (EntityState)Activator.CreateInstance(stateType);
    }

    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        EntityState own, copy, next;
        public NetworkIdentity networkIdentity { get; private set; }
        /// <summary>The server's copy of a state that a remote client owns.</summary>
        bool ServerCopy => networkIdentity && networkIdentity.owner == NetworkPeer.Remote && NetworkPeer.Current == NetworkPeer.Host;
        public EntityState state => ServerCopy ? copy : own;

        void Awake() { networkIdentity = GetComponent<NetworkIdentity>(); }

        public static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name);

        public void SetNextState(EntityState state) => next = state;
        public void SetNextStateToMain() => SetNextState(mainStateType.Instantiate());
        public bool HasPendingState() => next != null;
        public bool CanInterruptState(InterruptPriority priority) => (next ?? own) == null || (next ?? own).GetMinimumInterruptPriority() <= priority;
        public bool SetInterruptState(EntityState state, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(state);
            return true;
        }

        void SetState(EntityState state)
        {
            own?.OnExit();
            own = state; next = null;
            state.outer = this;
            state.OnEnter();
            if (networkIdentity && networkIdentity.owner == NetworkPeer.Remote && NetworkPeer.Current == NetworkPeer.Remote)
            {
                var writer = new NetworkWriter();
                state.OnSerialize(writer);
                NetworkPeer.As(NetworkPeer.Host, () =>
                {
                    var received = (EntityState)Activator.CreateInstance(state.GetType());
                    received.outer = this;
                    received.OnDeserialize(new NetworkReader(writer.ToArray()));
                    copy?.OnExit();
                    copy = received;
                    received.OnEnter();
                });
            }
        }

        void FixedUpdate()
        {
            if (ServerCopy) { copy?.FixedUpdate(); return; }
            if (own == null && next == null) next = initialStateType.Instantiate();
            if (next != null) SetState(next);
            own?.FixedUpdate();
        }
    }
}

namespace RoR2.Skills
{
    public class SkillFamily : ScriptableObject
    {
        [Serializable] public struct Variant { public SkillDef skillDef; public ViewablesCatalog.Node viewableNode; }
        public Variant[] variants = new Variant[0];
        public int catalogIndex = -1;
    }

    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public string activationStateMachineName;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1, skillIndex = -1;
        public float baseRechargeInterval;
        public bool beginSkillCooldownOnSkillEnd, fullRestockOnAssign = true, mustKeyPress, cancelSprintingOnActivation = true, canceledFromSprinting, forceSprintDuringState;
        public InterruptPriority interruptPriority = InterruptPriority.Any;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;
        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            var machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && !machine.HasPendingState() && machine.CanInterruptState(interruptPriority);
        }
        public virtual void OnExecute(GenericSkill skillSlot)
        {
            var state = activationState.Instantiate();
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            // Sprinting is never cancelled in this stub, even with cancelSprintingOnActivation
            // set, unlike the game's SkillDef, which stops the body sprinting when that flag is
            // on.
            skillSlot.stateMachine.SetInterruptState(state, interruptPriority);
            skillSlot.stock -= stockToConsume;
        }
    }
}

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float fixedAge;
        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        public bool isAuthority => !outer.networkIdentity || outer.networkIdentity.hasAuthority;
        public CharacterBody characterBody => outer.GetComponent<CharacterBody>();
        public SkillLocator skillLocator => outer.GetComponent<SkillLocator>();
        public InputBankTest inputBank => outer.GetComponent<InputBankTest>();
        public CharacterMotor characterMotor => outer.GetComponent<CharacterMotor>();
        public CharacterDirection characterDirection => outer.GetComponent<CharacterDirection>();
        public T GetComponent<T>() => outer.GetComponent<T>();
        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public Ray GetAimRay() => inputBank ? inputBank.GetAimRay() : new Ray(transform.position, transform.forward);
    }

    public class Idle : EntityState { }

    public class BaseState : EntityState
    {
        public float attackSpeedStat = 1f;
        public override void OnEnter()
        {
            var body = characterBody;
            // Only attack speed is read from the body here; the game's BaseState also takes its
            // damage, crit and move speed stats from it.
            if (body) attackSpeedStat = body.attackSpeed;
        }
    }

    public class BaseSkillState : BaseState { public GenericSkill activatorSkillSlot; }

    /// <summary>The body's main state: on the side with authority it steers the motor and fires skills from the inputs.</summary>
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            // This stub only moves, turns and fires skills; the game's GenericCharacterMain also
            // handles jumping and sprinting from the input bank.
            if (characterMotor) characterMotor.moveDirection = inputBank.moveVector;
            var facing = inputBank.moveVector.sqrMagnitude > .01f ? inputBank.moveVector : Vector3.ProjectOnPlane(inputBank.aimDirection, Vector3.up);
            if (characterDirection && facing.sqrMagnitude > .01f) characterDirection.forward = facing.normalized;
            var skills = skillLocator;
            if (!skills) return;
            Handle(skills.primary, inputBank.skill1); Handle(skills.secondary, inputBank.skill2);
            Handle(skills.utility, inputBank.skill3); Handle(skills.special, inputBank.skill4);
        }
        static void Handle(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (slot && slot.skillDef && button.down && (!slot.skillDef.mustKeyPress || button.justPressed)) slot.ExecuteIfReady();
        }
    }
}

namespace EntityStates.Merc
{
    public class EvisDash : BaseState { }
}
