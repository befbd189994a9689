using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace Automatics.AutomaticProcessing
{
    // Anchors for transpilers: instruction patterns and the locals they refer to, checked
    // against the method's declared locals so a game build that moved them is a failure
    // rather than a wrong rewrite.
    internal static class TranspilerLocals
    {
        // The smelter's loop head: the accumulator, the fuel, and the queued ore locals, and the
        // positions right after the fuel store and the queued ore store.  Each local is checked
        // against the method's declared local types.
        internal static SmelterLoopLocals DeriveSmelterLoop(MethodBase original, IList<IlInstruction> code, MethodInfo getFuel, MethodInfo getQueuedOre)
        {
            // The IL operands give only local indices. Their types come from the declared locals,
            // so a null method and a method with no body both stop here.
            MethodBody body = original?.GetMethodBody()
                ?? throw new InvalidOperationException("Smelter.UpdateSmelter: method body is unavailable, cannot check the declared local types");
            // Indexed by each local's own LocalIndex, so locals[i] is the type the IL means by
            // local i.
            IList<Type> locals = DeclaredLocalTypes(body.LocalVariables, "Smelter.UpdateSmelter");

            // FindSingle throws on zero or several matches, so every offset below is relative to
            // the one loop head.
            int loop = FindSingle(code, SmelterLoopHead(getFuel, getQueuedOre),
                "Smelter.UpdateSmelter: the loop head `accumulator -= 1f; fuel = GetFuel(); queuedOre = GetQueuedOre();`");
            // The load at offset 0 and the store at offset 3 must name the same float local. That
            // is what makes this `x -= 1f` and not `y = x - 1f`.
            int accumulator = RequireLocal(RequireSameLocal(code, loop + SmelterAccumulatorLoad, loop + SmelterAccumulatorStore,
                "Smelter.UpdateSmelter: accumulator"), locals, typeof(float), "Smelter.UpdateSmelter: accumulator");
            int fuel = RequireLocal(LocalAt(code, loop + SmelterFuelStore), locals,
                typeof(float), "Smelter.UpdateSmelter: fuel");
            int queuedOre = RequireLocal(LocalAt(code, loop + SmelterQueuedOreStore), locals,
                typeof(string), "Smelter.UpdateSmelter: queuedOre");
            // A second string local makes this throw, so the derivation fails instead of picking
            // between two candidates.
            int onlyString = SingleLocalOfType(locals, typeof(string), "Smelter.UpdateSmelter");
            if (queuedOre != onlyString)
                throw new InvalidOperationException($"Smelter.UpdateSmelter: the loop head stores GetQueuedOre into local {queuedOre}, but the method's only string local is {onlyString}");
            // Each position is one past its store, so code inserted there sees the value just
            // stored. If the loop head starts at 40, QuickRefuelAt is 47 and QuickCraftAt is 50.
            // Both refer to the unmodified list.
            return new SmelterLoopLocals(accumulator, fuel, queuedOre, loop + SmelterFuelStore + 1, loop + SmelterQueuedOreStore + 1);
        }

        // Applies several (position, instructions) insertions to one method body, later positions
        // first, so that each insertion's recorded offsets refer to the unmodified instructions.
        // Insertions at the same position are refused, as their relative order would be silently
        // the order the caller listed them.
        internal static void InsertBackToFront<T>(List<T> code, params Insertion<T>[] insertions)
        {
            if (code == null) throw new ArgumentNullException(nameof(code));
            if (insertions == null) throw new ArgumentNullException(nameof(insertions));
            // Sorting a copy leaves the caller's params array in the order it was given.
            var sorted = (Insertion<T>[])insertions.Clone();
            // Descending order. With insertions at 5 and 12, inserting three instructions at 5
            // first would push the target at 12 to 15.
            Array.Sort(sorted, (x, y) => y.At.CompareTo(x.At));
            for (int i = 0; i < sorted.Length; i++)
            {
                if (sorted[i].Instructions == null)
                    throw new ArgumentException("an insertion has no instructions", nameof(insertions));
                // At == code.Count is accepted and appends at the end.
                if (sorted[i].At < 0 || sorted[i].At > code.Count)
                    throw new ArgumentOutOfRangeException(nameof(insertions), sorted[i].At, $"not a position in a method of {code.Count} instructions");
                // After sorting, equal positions are neighbours, so comparing each entry with the
                // previous one finds every duplicate.
                if (i > 0 && sorted[i].At == sorted[i - 1].At)
                    throw new ArgumentException($"two insertions at position {sorted[i].At} would have no defined order", nameof(insertions));
            }
            // Every insertion is checked before any is applied, so a refused call leaves code
            // unchanged.
            foreach (Insertion<T> insertion in sorted)
                code.InsertRange(insertion.At, insertion.Instructions);
        }

        internal static bool IsLocalLoad(OpCode opcode)
        {
            return opcode == OpCodes.Ldloc_0 || opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Ldloc_2
                || opcode == OpCodes.Ldloc_3 || opcode == OpCodes.Ldloc_S || opcode == OpCodes.Ldloc;
        }

        internal static bool IsLocalStore(OpCode opcode)
        {
            return opcode == OpCodes.Stloc_0 || opcode == OpCodes.Stloc_1 || opcode == OpCodes.Stloc_2
                || opcode == OpCodes.Stloc_3 || opcode == OpCodes.Stloc_S || opcode == OpCodes.Stloc;
        }

        // The index of the local a load or store refers to: the implicit 0-3 forms by their
        // opcode, the explicit ones by their operand, which may be a LocalBuilder, a
        // LocalVariableInfo, or a plain number.  An operand of any other form is refused.
        internal static int LocalIndexOf(OpCode opcode, object operand)
        {
            // The 0-3 forms carry the index in the opcode, and their operand is ignored.
            if (opcode == OpCodes.Ldloc_0 || opcode == OpCodes.Stloc_0) return 0;
            if (opcode == OpCodes.Ldloc_1 || opcode == OpCodes.Stloc_1) return 1;
            if (opcode == OpCodes.Ldloc_2 || opcode == OpCodes.Stloc_2) return 2;
            if (opcode == OpCodes.Ldloc_3 || opcode == OpCodes.Stloc_3) return 3;
            // Reached only by the explicit forms, and any other opcode is refused here.
            if (!IsLocalLoad(opcode) && !IsLocalStore(opcode))
                throw new InvalidOperationException(opcode.Name + " does not load or store a local");
            int index;
            switch (operand)
            {
                case LocalBuilder builder: index = builder.LocalIndex; break;
                case LocalVariableInfo info: index = info.LocalIndex; break;
                // Plain numbers are accepted at any width a caller may have stored them.
                case byte small: index = small; break;
                case short medium: index = medium; break;
                case int large: index = large; break;
                default:
                    throw new InvalidOperationException(opcode.Name + " has an operand of unknown form (" + (operand == null ? "null" : operand.GetType().FullName) + "), cannot tell which local it refers to");
            }
            // A short or int operand can be negative, and that is never a local.
            if (index < 0)
                throw new InvalidOperationException($"{opcode.Name} refers to a negative local index ({index})");
            return index;
        }

        // A load of a local in the shortest encoding the index fits in: the 0-3 forms have no
        // operand at all, Ldloc_S one byte, Ldloc two.
        internal static IlInstruction LoadLocal(int index)
        {
            switch (index)
            {
                case 0: return new IlInstruction(OpCodes.Ldloc_0, null);
                case 1: return new IlInstruction(OpCodes.Ldloc_1, null);
                case 2: return new IlInstruction(OpCodes.Ldloc_2, null);
                case 3: return new IlInstruction(OpCodes.Ldloc_3, null);
            }
            // The highest index accepted is 65534 (ushort.MaxValue - 1). 65535 is refused along
            // with negatives.
            if (index < 0 || index > ushort.MaxValue - 1)
                throw new ArgumentOutOfRangeException(nameof(index), index, "not an index an IL local can have");
            // Index 4 gives Ldloc_S 4 and 300 gives Ldloc 300. The operand is kept as an int in
            // both cases.
            return index <= byte.MaxValue ? new IlInstruction(OpCodes.Ldloc_S, index) : new IlInstruction(OpCodes.Ldloc, index);
        }

        /// <summary>
        /// Mirrors LoadLocal, with the same ranges and encodings.
        /// </summary>
        internal static IlInstruction StoreLocal(int index)
        {
            switch (index)
            {
                case 0: return new IlInstruction(OpCodes.Stloc_0, null);
                case 1: return new IlInstruction(OpCodes.Stloc_1, null);
                case 2: return new IlInstruction(OpCodes.Stloc_2, null);
                case 3: return new IlInstruction(OpCodes.Stloc_3, null);
            }
            if (index < 0 || index > ushort.MaxValue - 1)
                throw new ArgumentOutOfRangeException(nameof(index), index, "not an index an IL local can have");
            return index <= byte.MaxValue ? new IlInstruction(OpCodes.Stloc_S, index) : new IlInstruction(OpCodes.Stloc, index);
        }

        internal static Func<IlInstruction, bool> Is(OpCode opcode)
        {
            return x => x.OpCode == opcode;
        }

        internal static Func<IlInstruction, bool> Is(OpCode opcode, object operand)
        {
            // The matcher calls operand.Equals, so a null operand would fail only at match time.
            if (operand == null) throw new ArgumentNullException(nameof(operand), "cannot match " + opcode.Name + " against a missing operand");
            // Boxed Equals compares by value and by type. Ldc_R4 with a float 1f matches, but an
            // operand stored as a double 1.0 would not.
            return x => x.OpCode == opcode && operand.Equals(x.Operand);
        }

        private static Func<IlInstruction, bool>[] SmelterLoopHead(MethodInfo getFuel, MethodInfo getQueuedOre)
        {
            // The order here fixes the offsets declared below. Moving an element means updating
            // them.
            return new Func<IlInstruction, bool>[] {
                AnyLocalLoad,                      // accumulator -= ...
                Is(OpCodes.Ldc_R4, 1f),            // ... 1
                Is(OpCodes.Sub),                   // ... - 1
                AnyLocalStore,                     // accumulator = ...
                Is(OpCodes.Ldarg_0),               // fuel = ...
                Is(OpCodes.Call, getFuel),         // ... GetFuel()
                AnyLocalStore,                     //     = ...
                Is(OpCodes.Ldarg_0),               // queuedOre = ...
                Is(OpCodes.Call, getQueuedOre),    // ... GetQueuedOre()
                AnyLocalStore,                     //     = ...
            };
        }

        // Where in the compiled layout each value sits behind the anchor; the body is re-checked
        // against each of these in DeriveSmelterLoop.
        private const int SmelterAccumulatorLoad = 0;
        /// <summary>
        /// Each offset is the index of that instruction in SmelterLoopHead. For example, the fuel
        /// store is element 6.
        /// </summary>
        private const int SmelterAccumulatorStore = 3;
        private const int SmelterFuelStore = 6;
        private const int SmelterQueuedOreStore = 9;

        internal static readonly Func<IlInstruction, bool> AnyLocalLoad = x => IsLocalLoad(x.OpCode);
        internal static readonly Func<IlInstruction, bool> AnyLocalStore = x => IsLocalStore(x.OpCode);

        internal readonly struct IlInstruction
        {
            public readonly OpCode OpCode;
            public readonly object Operand;

            public IlInstruction(OpCode opCode, object operand)
            {
                OpCode = opCode;
                Operand = operand;
            }
        }

        internal readonly struct Insertion<T>
        {
            public readonly int At;
            public readonly IList<T> Instructions;

            public Insertion(int at, IList<T> instructions)
            {
                At = at;
                Instructions = instructions;
            }
        }

        internal sealed class SmelterLoopLocals
        {
            internal SmelterLoopLocals(int accumulator, int fuel, int queuedOre, int quickRefuelAt, int quickCraftAt)
            {
                Accumulator = accumulator;
                Fuel = fuel;
                QueuedOre = queuedOre;
                QuickRefuelAt = quickRefuelAt;
                QuickCraftAt = quickCraftAt;
            }

            internal int Accumulator { get; }
            internal int Fuel { get; }
            internal int QueuedOre { get; }
            internal int QuickRefuelAt { get; }
            internal int QuickCraftAt { get; }
        }

        // Both positions must load or store the same local; that local's index is returned.
        internal static int RequireSameLocal(IList<IlInstruction> code, int first, int second, string what)
        {
            // LocalAt throws if either position is not a local load or store.
            int firstLocal = LocalAt(code, first);
            int secondLocal = LocalAt(code, second);
            if (firstLocal != secondLocal)
                throw new InvalidOperationException($"{what}: the anchor refers to local {firstLocal} and to local {secondLocal} " +
                                                    "where it must refer to the same local");
            return firstLocal;
        }

        // The index must be a declared local of exactly the expected type.
        internal static int RequireLocal(int index, IList<Type> localTypes, Type expectedType, string what)
        {
            if (localTypes == null) throw new ArgumentNullException(nameof(localTypes));
            if (index < 0 || index >= localTypes.Count)
                throw new InvalidOperationException($"{what}: local {index} is not declared by the method " +
                                                    $"({localTypes.Count} locals are)");
            // Exact type equality, so a subclass of the expected type is refused.
            if (localTypes[index] != expectedType)
                throw new InvalidOperationException($"{what}: local {index} is declared as " +
                                                    (localTypes[index]?.Name ?? "<unknown>") + ", expected " + expectedType.Name);
            return index;
        }

        internal static int SingleLocalOfType(IList<Type> localTypes, Type type, string what)
        {
            if (localTypes == null) throw new ArgumentNullException(nameof(localTypes));
            int found = -1;
            int count = 0;
            for (int i = 0; i < localTypes.Count; i++)
            {
                // Counting every match before failing lets the message report how many there were.
                if (localTypes[i] != type) continue;
                if (count == 0) found = i;
                count++;
            }
            if (count != 1)
                throw new InvalidOperationException($"{what}: expected exactly one {type.Name} local, found {count}");
            return found;
        }

        // The type of every declared local, by the index each one records, which also catches
        // a method whose locals are not numbered from zero exactly once each.
        internal static IList<Type> DeclaredLocalTypes(IList<LocalVariableInfo> locals, string what)
        {
            if (locals == null) throw new InvalidOperationException(what + ": the method's local variables are unavailable");
            var types = new Type[locals.Count];
            var seen = new bool[locals.Count];
            foreach (LocalVariableInfo local in locals)
            {
                // A null entry is mapped to -1 so that it fails the check below.
                int index = local == null ? -1 : local.LocalIndex;
                // With Count entries, each index in range and none repeated, every index from 0 to
                // Count - 1 appears exactly once.
                if (index < 0 || index >= types.Length || seen[index])
                    throw new InvalidOperationException($"{what}: the declared locals are not numbered 0 to {types.Length - 1} " +
                                                        "exactly once each");
                seen[index] = true;
                types[index] = local.LocalType;
            }
            return types;
        }

        // The only position where the pattern matches; no match or several is a failure.
        internal static int FindSingle(IList<IlInstruction> code, IList<Func<IlInstruction, bool>> pattern, string what)
        {
            if (code == null) throw new ArgumentNullException(nameof(code));
            // A null element would only throw once matching began, so it is refused up front.
            if (pattern == null || pattern.Count == 0 || pattern.Contains(null))
                throw new ArgumentException(what + ": the anchor pattern is empty or incomplete", nameof(pattern));
            int found = -1;
            int count = 0;
            // The bound keeps the window inside the list. Code shorter than the pattern gives zero
            // matches and the failure below. Overlapping matches are each counted.
            for (int start = 0; start + pattern.Count <= code.Count; start++)
                if (MatchesAt(code, start, pattern))
                {
                    if (count == 0) found = start;
                    count++;
                }
            if (count != 1)
                throw new InvalidOperationException(what + ": expected the anchor to match exactly once in the method, " +
                                                    $"found {count} matches");
            return found;
        }

        private static bool MatchesAt(IList<IlInstruction> code, int start, IList<Func<IlInstruction, bool>> pattern)
        {
            for (int i = 0; i < pattern.Count; i++)
                if (!pattern[i](code[start + i]))
                    return false;
            return true;
        }

        // The local a load or store at the position refers to, in whichever of its encodings the
        // method uses.
        internal static int LocalAt(IList<IlInstruction> code, int position)
        {
            IlInstruction instruction = code[position];
            return LocalIndexOf(instruction.OpCode, instruction.Operand);
        }
    }
}
