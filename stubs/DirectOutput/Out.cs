/*
 * Stand-in for DirectOutput's output controllers and the devices behind them. Each has outputs
 * numbered 1..NumberOfOutputs; every change of their values is written to standard error as one
 * line, "OUT\t<controller>\t<number>=<value> ...", since standard output is the helper's protocol.
 * OutputController is a plain controller; LedStripController is an addressable LED controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DirectOutput.Cab.Out {
    public interface ISupportsSetValues {
        void SetValues(int firstOutput, byte[] values);
    }

    public class Output {
        public int Number { get; set; }
        public byte Value { get; set; }
    }

    public class OutputController {
        public string Name { get; set; }
        public List<Output> Outputs { get; private set; } = new List<Output>();
        public int NumberOfOutputs {
            get { return Outputs.Count; }
            set { Outputs = Enumerable.Range(1, value).Select(number => new Output { Number = number }).ToList(); }
        }

        /// <summary>
        /// Values for output numbers the controller does not have are dropped, as a device would.
        /// </summary>
        protected void Write(int firstOutput, byte[] values) {
            StringBuilder changes = new StringBuilder();
            for (int i = 0; i < values.Length; i++) {
                int number = firstOutput + i;
                if (number < 1 || number > Outputs.Count || Outputs[number - 1].Value == values[i]) continue;
                Outputs[number - 1].Value = values[i];
                changes.Append(changes.Length == 0 ? "" : " ").Append(number).Append('=').Append(values[i]);
            }
            if (changes.Length > 0) Console.Error.WriteLine("OUT\t" + Name + "\t" + changes);
        }
        internal void Reset() { Write(1, new byte[Outputs.Count]); }
    }

    public class LedStripController : OutputController, ISupportsSetValues {
        public void SetValues(int firstOutput, byte[] values) { Write(firstOutput, values); }
    }
}
