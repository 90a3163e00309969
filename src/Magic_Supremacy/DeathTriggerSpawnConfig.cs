/*
 * A fixed table of death triggers: each entry names a prefab to spawn and the status effect a
 * dying character must carry, stored as the stable hash of the effect's name, and its location
 * mode chooses between the body and the players nearby.
 */
namespace Magic_Supremacy
{
    public enum DeathTriggerSpawnLocationMode
    {
        AtDeadCharacter,
        AtPlayersNearby
    }

    /// <summary>
    /// One death trigger: a character that dies with RequiredDeathSEHash active spawns
    /// SpawnPrefabName at its body or at each player within RecipientRadius.
    /// </summary>
    public sealed class DeathTriggerSpawnDef
    {
        public string SpawnPrefabName = "";
        public int RequiredDeathSEHash;
        public int RecipientPlayerSEHash;
        public float RecipientRadius;
        public DeathTriggerSpawnLocationMode SpawnLocationMode;
    }

    public static class DeathTriggerSpawnConfig
    {
        /// <summary>
        /// The hashes are computed once, when the class is first used; readonly fixes only the
        /// array reference, so entries can still be edited in place.
        /// </summary>
        public static readonly DeathTriggerSpawnDef[] Defs =
        {
            new DeathTriggerSpawnDef
            {
                SpawnPrefabName = "aoe_deathcaller_death_poison_DO",
                RequiredDeathSEHash = "SE_DeathcallerDebuff_DO".GetStableHashCode(),
                RecipientRadius = 10f,
                SpawnLocationMode = DeathTriggerSpawnLocationMode.AtDeadCharacter
            },
            new DeathTriggerSpawnDef
            {
                SpawnPrefabName = "aoe_bloodcaller_death_heal_DO",
                RequiredDeathSEHash = "SE_BloodcallerDebuff_DO".GetStableHashCode(),
                RecipientRadius = 10f,
                SpawnLocationMode = DeathTriggerSpawnLocationMode.AtPlayersNearby
            }
        };
    }
}
