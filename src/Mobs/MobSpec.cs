namespace TheEndMod.Mobs;

using System;
using EntityStates;
using RoR2;
using UnityEngine;

/// <summary>Everything needed to register and instantiate one custom ender-body mob: stats, entity states and the
/// model builder (see <see cref="buildModel"/>) applied to a cloned base body and master.</summary>
internal class MobSpec
{
  public string name, nameToken;
  public string subtitleToken = "";
  public float hp, hpPerLevel, regen;
  public float damage, damagePerLevel, armor;
  /// <summary>
  /// sprint multiplies moveSpeed.
  /// </summary>
  public float moveSpeed, sprint = 1.45f;
  public HullClassification hull = HullClassification.Human;
  public bool champion;
  public CharacterBody.BodyFlags extraFlags = CharacterBody.BodyFlags.None;
  public Color color = new(0.72f, 0.25f, 1f);
  public Texture2D portrait;
  /// <summary>
  /// spawnState and deathState default to null.
  /// </summary>
  public Type mainState = typeof(GenericCharacterMain), spawnState, deathState;
  /// <summary>Builds the model for the given body transform and returns a transform anchor.</summary>
  public Func<Transform, CharacterBody, HealthComponent, Transform> buildModel;
  /// <summary>
  /// Addressable keys for the prefabs that are cloned as the base body and master.
  /// </summary>
  public string baseBody = "RoR2/Base/Imp/ImpBody.prefab", baseMaster = "RoR2/Base/Imp/ImpMaster.prefab";
  public float aimHeight = 1.5f;
  /// <summary>Capsule dims — null keeps the clone's.</summary>
  public Vector2? capsule;
}
