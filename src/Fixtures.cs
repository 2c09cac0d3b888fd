/*
 * Data records: a fixture holds an index, name, colour text, last selection and an editable,
 * never-replaced list of labelled program paths.
 */
using System.Collections.Generic;

namespace TorveFen {
    public class FixtureProgram {
        public string Label = "";
        public string Path = "";
    }

    public class FixtureEntry {
        public int Index;
        public string Name = "";
        public readonly List<FixtureProgram> Programs = new List<FixtureProgram>();
        public string LastSelected = "";
        public string ColorHex = "";
    }
}
