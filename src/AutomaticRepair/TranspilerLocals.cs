using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Automatics.AutomaticRepair
{
    // Checks on the compiled method a transpiler rewrites, so a game build that changes its
    // layout is a load-time failure rather than a wrong rewrite.
    internal static class TranspilerLocals
    {
        // The type test is exact on purpose: a subclass or an interface is a different contract.
        internal static int RequireUniqueLocal(MethodBase original, Type localType)
        {
            // A null method or a method with no body fails before the type is checked.
            MethodBody body = original?.GetMethodBody()
                ?? throw new InvalidOperationException("CraftingStation.Interact: no readable method body");
            if (localType == null) throw new ArgumentNullException(nameof(localType));
            int found = -1;
            foreach (LocalVariableInfo local in body.LocalVariables)
            {
                if (local.LocalType != localType) continue;
                if (found >= 0)
                    throw new InvalidOperationException("CraftingStation.Interact: multiple Player locals");
                // The local's own index is recorded, not its place in the enumeration.
                found = local.LocalIndex;
            }
            if (found < 0)
                throw new InvalidOperationException("CraftingStation.Interact: no Player local");
            return found;
        }

        // The position of the only call flagged as a Show call; none or several is a failure.
        internal static int RequireUniqueShow(IEnumerable<bool> showCalls)
        {
            int found = -1;
            int position = 0;
            // The sequence is read once. It stops at the second flagged call without reading the
            // rest.
            foreach (bool isShowCall in showCalls)
            {
                if (isShowCall)
                {
                    if (found >= 0)
                        throw new InvalidOperationException("CraftingStation.Interact: multiple InventoryGui.Show calls");
                    found = position;
                }
                // Every element advances the position, so the result is the index in the whole
                // sequence, not among the Show calls.
                position++;
            }
            if (found < 0)
                throw new InvalidOperationException("CraftingStation.Interact: no InventoryGui.Show call");
            return found;
        }
    }
}
