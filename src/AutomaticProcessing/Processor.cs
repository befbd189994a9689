/*
 * Names the fire pieces that burn fuel in two forms: FirePiece as enum members, and Processor as
 * instances that carry the name token the game gives each piece. Both list the same eleven pieces,
 * in the same order. The private constructor leaves the static fields as the only Processor
 * instances, so callers can compare references directly.
 */
namespace Automatics.AutomaticProcessing
{
    // The fire pieces that burn fuel.
    internal enum FirePiece
    {
        Bonfire,
        Campfire,
        HangingBrazier,
        Hearth,
        JackOTurnip,
        Sconce,
        StandingBlueBurningIronTorch,
        StandingBrazier,
        StandingGreenBurningIronTorch,
        StandingIronTorch,
        StandingWoodTorch,
    }

    // A processing piece, by the name the game gives it.
    internal sealed class Processor
    {
        public static readonly Processor Bonfire = new Processor("$piece_bonfire");
        /// <summary>
        /// The token here is $piece_firepit, so the field name and the game's name differ; matching
        /// goes by the name field, not the field name.
        /// </summary>
        public static readonly Processor Campfire = new Processor("$piece_firepit");
        public static readonly Processor HangingBrazier = new Processor("$piece_brazierceiling01");
        public static readonly Processor Hearth = new Processor("$piece_hearth");
        public static readonly Processor JackOTurnip = new Processor("$piece_jackoturnip");
        public static readonly Processor Sconce = new Processor("$piece_sconce");
        public static readonly Processor StandingBlueBurningIronTorch = new Processor("$piece_groundtorchblue");
        public static readonly Processor StandingBrazier = new Processor("$piece_brazierfloor01");
        public static readonly Processor StandingGreenBurningIronTorch = new Processor("$piece_groundtorchgreen");
        public static readonly Processor StandingIronTorch = new Processor("$piece_groundtorch");
        public static readonly Processor StandingWoodTorch = new Processor("$piece_groundtorchwood");

        public readonly string name;

        private Processor(string name)
        {
            this.name = name;
        }
    }
}
