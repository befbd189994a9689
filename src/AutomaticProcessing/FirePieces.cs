/*
 * Builds a fixed lookup from a processor's name to the matching FirePiece value for eleven fire
 * processors.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Automatics.AutomaticProcessing
{
    // Maps each fire processor's name to its fire piece.
    internal static class FirePieces
    {
        /// <summary>
        /// Keyed by each processor's name string and exposed read-only. Two processors sharing a
        /// name would make the collection initializer's Add throw when the type is initialized.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, FirePiece> ByProcessor = new Dictionary<string, FirePiece>()
        {
            { Processor.Bonfire.name, FirePiece.Bonfire },
            { Processor.Campfire.name, FirePiece.Campfire },
            { Processor.HangingBrazier.name, FirePiece.HangingBrazier },
            { Processor.Hearth.name, FirePiece.Hearth },
            { Processor.JackOTurnip.name, FirePiece.JackOTurnip },
            { Processor.Sconce.name, FirePiece.Sconce },
            { Processor.StandingBlueBurningIronTorch.name, FirePiece.StandingBlueBurningIronTorch },
            { Processor.StandingBrazier.name, FirePiece.StandingBrazier },
            { Processor.StandingGreenBurningIronTorch.name, FirePiece.StandingGreenBurningIronTorch },
            { Processor.StandingIronTorch.name, FirePiece.StandingIronTorch },
            { Processor.StandingWoodTorch.name, FirePiece.StandingWoodTorch },
        };
    }
}
