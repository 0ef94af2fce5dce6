// Stand-in for a 16-bit I2C I/O expander (LHE board and motherboard): register pairs Input 0,
// Output 2, Polarity 4, Config 6; a Config bit set makes that line an output.
namespace Stubs
{
    public class Pca9555 : RegisterSlave
    {
        /// <summary>Levels driven onto the input lines from outside.</summary>
        public ushort ExternalInputs;

        public bool Output(int bit) { return (Registers[2 + bit / 8] >> (bit % 8) & 1) == 1; }

        protected override byte ReadRegister(int register)
        {
            if (register > 1) return Registers[register & 7];
            int port = register & 1;
            int config = Registers[6 + port], output = Registers[2 + port], external = ExternalInputs >> (8 * port) & 0xFF;
            return (byte)(((output & config) | (external & ~config)) ^ Registers[4 + port]);
        }

        protected override void WriteRegister(int register, byte value) { Registers[register & 7] = value; }
    }
}
