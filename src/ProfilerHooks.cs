/*
 * Provides a fixed set of parameterless static stubs. Each pair forwards one hard-coded slot
 * number to Profiler.Begin and Profiler.End. Because the stubs take no arguments, the same shape
 * can be used as a prefix and postfix on any target method, whether static or instance and
 * whatever its parameters. Profiler.Add picks the pair whose number equals the new section's id,
 * so each stub number is tied to exactly one Sections entry. Count also sizes Profiler's Sections,
 * start and depth arrays, making it the single limit on how many sections can exist.
 */
namespace SODPerformance
{
    // One prefix/postfix pair per section slot; Profiler.Add picks them by name
    internal static class ProfilerHooks
    {
        /// <summary>
        /// Raising this requires adding a matching PreN/PostN pair for every new number, since Add
        /// builds the stub names from the id. Lowering it makes both Add and AddManual give up
        /// sooner, and Install's later sections would be skipped.
        /// </summary>
        internal const int Count = 80;
        /// <summary>
        /// Used as the prefix, so Begin runs before the target's body; slot 0 goes to the first
        /// section created.
        /// </summary>
        public static void Pre0() {  Profiler.Begin(0); }
        /// <summary>
        /// Used as the postfix, so End runs after the target's body returns and closes the timing
        /// that Pre0 opened.
        /// </summary>
        public static void Post0() {  Profiler.End(0); }
        /// <summary>
        /// Every pair below follows the same pattern and differs only in the constant, which must
        /// match the number in the method's own name.
        /// </summary>
        public static void Pre1() {  Profiler.Begin(1); }
        public static void Post1() {  Profiler.End(1); }
        public static void Pre2() {  Profiler.Begin(2); }
        public static void Post2() {  Profiler.End(2); }
        /// <summary>
        /// A stub whose number never receives a section is simply never patched onto anything.
        /// </summary>
        public static void Pre3() {  Profiler.Begin(3); }
        public static void Post3() {  Profiler.End(3); }
        public static void Pre4() {  Profiler.Begin(4); }
        public static void Post4() {  Profiler.End(4); }
        public static void Pre5() {  Profiler.Begin(5); }
        public static void Post5() {  Profiler.End(5); }
        public static void Pre6() {  Profiler.Begin(6); }
        public static void Post6() {  Profiler.End(6); }
        public static void Pre7() {  Profiler.Begin(7); }
        public static void Post7() {  Profiler.End(7); }
        public static void Pre8() {  Profiler.Begin(8); }
        public static void Post8() {  Profiler.End(8); }
        public static void Pre9() {  Profiler.Begin(9); }
        public static void Post9() {  Profiler.End(9); }
        public static void Pre10() {  Profiler.Begin(10); }
        public static void Post10() {  Profiler.End(10); }
        public static void Pre11() {  Profiler.Begin(11); }
        public static void Post11() {  Profiler.End(11); }
        public static void Pre12() {  Profiler.Begin(12); }
        public static void Post12() {  Profiler.End(12); }
        public static void Pre13() {  Profiler.Begin(13); }
        public static void Post13() {  Profiler.End(13); }
        public static void Pre14() {  Profiler.Begin(14); }
        public static void Post14() {  Profiler.End(14); }
        public static void Pre15() {  Profiler.Begin(15); }
        public static void Post15() {  Profiler.End(15); }
        public static void Pre16() {  Profiler.Begin(16); }
        public static void Post16() {  Profiler.End(16); }
        public static void Pre17() {  Profiler.Begin(17); }
        public static void Post17() {  Profiler.End(17); }
        public static void Pre18() {  Profiler.Begin(18); }
        public static void Post18() {  Profiler.End(18); }
        public static void Pre19() {  Profiler.Begin(19); }
        public static void Post19() {  Profiler.End(19); }
        public static void Pre20() {  Profiler.Begin(20); }
        public static void Post20() {  Profiler.End(20); }
        public static void Pre21() {  Profiler.Begin(21); }
        public static void Post21() {  Profiler.End(21); }
        public static void Pre22() {  Profiler.Begin(22); }
        public static void Post22() {  Profiler.End(22); }
        public static void Pre23() {  Profiler.Begin(23); }
        public static void Post23() {  Profiler.End(23); }
        public static void Pre24() {  Profiler.Begin(24); }
        public static void Post24() {  Profiler.End(24); }
        public static void Pre25() {  Profiler.Begin(25); }
        public static void Post25() {  Profiler.End(25); }
        public static void Pre26() {  Profiler.Begin(26); }
        public static void Post26() {  Profiler.End(26); }
        public static void Pre27() {  Profiler.Begin(27); }
        public static void Post27() {  Profiler.End(27); }
        /// <summary>
        /// A slot holding a manual section from AddManual never has its stubs attached; that
        /// section is timed only by direct calls with its id.
        /// </summary>
        public static void Pre28() {  Profiler.Begin(28); }
        public static void Post28() {  Profiler.End(28); }
        public static void Pre29() {  Profiler.Begin(29); }
        public static void Post29() {  Profiler.End(29); }
        public static void Pre30() {  Profiler.Begin(30); }
        public static void Post30() {  Profiler.End(30); }
        public static void Pre31() {  Profiler.Begin(31); }
        public static void Post31() {  Profiler.End(31); }
        public static void Pre32() {  Profiler.Begin(32); }
        public static void Post32() {  Profiler.End(32); }
        public static void Pre33() {  Profiler.Begin(33); }
        public static void Post33() {  Profiler.End(33); }
        public static void Pre34() {  Profiler.Begin(34); }
        public static void Post34() {  Profiler.End(34); }
        public static void Pre35() {  Profiler.Begin(35); }
        public static void Post35() {  Profiler.End(35); }
        public static void Pre36() {  Profiler.Begin(36); }
        public static void Post36() {  Profiler.End(36); }
        public static void Pre37() {  Profiler.Begin(37); }
        public static void Post37() {  Profiler.End(37); }
        public static void Pre38() {  Profiler.Begin(38); }
        public static void Post38() {  Profiler.End(38); }
        public static void Pre39() {  Profiler.Begin(39); }
        public static void Post39() {  Profiler.End(39); }
        public static void Pre40() {  Profiler.Begin(40); }
        public static void Post40() {  Profiler.End(40); }
        public static void Pre41() {  Profiler.Begin(41); }
        public static void Post41() {  Profiler.End(41); }
        public static void Pre42() {  Profiler.Begin(42); }
        public static void Post42() {  Profiler.End(42); }
        public static void Pre43() {  Profiler.Begin(43); }
        public static void Post43() {  Profiler.End(43); }
        public static void Pre44() {  Profiler.Begin(44); }
        public static void Post44() {  Profiler.End(44); }
        public static void Pre45() {  Profiler.Begin(45); }
        public static void Post45() {  Profiler.End(45); }
        public static void Pre46() {  Profiler.Begin(46); }
        public static void Post46() {  Profiler.End(46); }
        public static void Pre47() {  Profiler.Begin(47); }
        public static void Post47() {  Profiler.End(47); }
        public static void Pre48() {  Profiler.Begin(48); }
        public static void Post48() {  Profiler.End(48); }
        public static void Pre49() {  Profiler.Begin(49); }
        public static void Post49() {  Profiler.End(49); }
        public static void Pre50() {  Profiler.Begin(50); }
        public static void Post50() {  Profiler.End(50); }
        public static void Pre51() {  Profiler.Begin(51); }
        public static void Post51() {  Profiler.End(51); }
        public static void Pre52() {  Profiler.Begin(52); }
        public static void Post52() {  Profiler.End(52); }
        public static void Pre53() {  Profiler.Begin(53); }
        public static void Post53() {  Profiler.End(53); }
        public static void Pre54() {  Profiler.Begin(54); }
        public static void Post54() {  Profiler.End(54); }
        public static void Pre55() {  Profiler.Begin(55); }
        public static void Post55() {  Profiler.End(55); }
        public static void Pre56() {  Profiler.Begin(56); }
        public static void Post56() {  Profiler.End(56); }
        public static void Pre57() {  Profiler.Begin(57); }
        public static void Post57() {  Profiler.End(57); }
        public static void Pre58() {  Profiler.Begin(58); }
        public static void Post58() {  Profiler.End(58); }
        public static void Pre59() {  Profiler.Begin(59); }
        public static void Post59() {  Profiler.End(59); }
        public static void Pre60() {  Profiler.Begin(60); }
        public static void Post60() {  Profiler.End(60); }
        public static void Pre61() {  Profiler.Begin(61); }
        public static void Post61() {  Profiler.End(61); }
        public static void Pre62() {  Profiler.Begin(62); }
        public static void Post62() {  Profiler.End(62); }
        public static void Pre63() {  Profiler.Begin(63); }
        public static void Post63() {  Profiler.End(63); }
        public static void Pre64() {  Profiler.Begin(64); }
        public static void Post64() {  Profiler.End(64); }
        public static void Pre65() {  Profiler.Begin(65); }
        public static void Post65() {  Profiler.End(65); }
        public static void Pre66() {  Profiler.Begin(66); }
        public static void Post66() {  Profiler.End(66); }
        public static void Pre67() {  Profiler.Begin(67); }
        public static void Post67() {  Profiler.End(67); }
        public static void Pre68() {  Profiler.Begin(68); }
        public static void Post68() {  Profiler.End(68); }
        public static void Pre69() {  Profiler.Begin(69); }
        public static void Post69() {  Profiler.End(69); }
        public static void Pre70() {  Profiler.Begin(70); }
        public static void Post70() {  Profiler.End(70); }
        public static void Pre71() {  Profiler.Begin(71); }
        public static void Post71() {  Profiler.End(71); }
        public static void Pre72() {  Profiler.Begin(72); }
        public static void Post72() {  Profiler.End(72); }
        public static void Pre73() {  Profiler.Begin(73); }
        public static void Post73() {  Profiler.End(73); }
        public static void Pre74() {  Profiler.Begin(74); }
        public static void Post74() {  Profiler.End(74); }
        public static void Pre75() {  Profiler.Begin(75); }
        public static void Post75() {  Profiler.End(75); }
        public static void Pre76() {  Profiler.Begin(76); }
        public static void Post76() {  Profiler.End(76); }
        public static void Pre77() {  Profiler.Begin(77); }
        public static void Post77() {  Profiler.End(77); }
        public static void Pre78() {  Profiler.Begin(78); }
        public static void Post78() {  Profiler.End(78); }
        /// <summary>
        /// The last pair uses Count - 1. Add refuses an id equal to Count before building a stub
        /// name, so no Pre80 is ever looked up.
        /// </summary>
        public static void Pre79() {  Profiler.Begin(79); }
        /// <summary>
        /// Slot 79, like every other slot, does nothing for calls from threads other than the main
        /// one, because End returns early there.
        /// </summary>
        public static void Post79() {  Profiler.End(79); }

    }
}
