using System;

namespace Fenviria.Utilities
{
	/// <summary>
	/// Programatically simulates a simple CPU.
	/// </summary>
	/// <remarks>
	/// 	<para>This class defines a number of Registers (and register pairs) including 
	/// 	<list type="bullet">
	/// 		<item>AL, AH, AX, EAX, BL, BH, BX, EBX, CL, CH, CX, ECX, DL, DH, DX, and EDX</item>
	/// 	</list>
	/// 	Note that EAX etc are 32 bit, AX etc are the low 16 bits of EAX etc, and AL/AH/etc are
	/// 	the low/high parts of AX etc.</para>
	/// 	<para>This class also implements Flags like Carry, Overflow, etc.</para>
	/// </remarks>
	internal class CPU
	{
		/// <summary>
		/// Defines the 8 bit (low, AL..DH) registers of the CPU.
		/// </summary>
		public enum Register
		{
			AL, AH, BL, BH, CL, CH, DL, DH
		}
		/// <summary>
		/// Defines the 16 bit (X, AX..DX) registers of the CPU.
		/// </summary>
		public enum XRegister
		{
			AX, BX, CX, DX
		}
		/// <summary>
		/// Defines the 32 bit (EX, EAX..EDX) registers of the CPU.
		/// </summary>
		public enum EXRegister
		{
			EAX, EBX, ECX, EDX
		}

		static private bool[] parityTable;

		/// <summary>
		/// Flags persist between calls. ADC and RCR read the carry left by the previous operation,
		/// so the order of calls matters.
		/// </summary>
		private bool carry;
		private bool overflow;
		private bool zero;
		private bool sign;
		private bool parity;

		private uint eax;
		private uint ebx;
		private uint ecx;
		private uint edx;

		/// <summary>
		/// Initializes the CPU, clears all flags and registers.
		/// </summary>
		public void Reset()
		{
			eax = 0;
			ebx = 0;
			ecx = 0;
			edx = 0;

			carry = false;
			overflow = false;
			// Zero and parity start set because that is what XOR EAX, EAX leaves: a zero result
			// has no set bits, which counts as even parity.
			zero = true;
			sign = false;
			parity = true;
		}

		/// <summary>
		/// Emulates the ADC operation.
		/// </summary>
		/// <param name="register">Register to be modified.</param>
		/// <param name="op">Operand to be used in operation to modify the register.</param>
		public void ADC(Register register, byte op) {
			SetRegisterValue(register, this.Adc(GetRegisterValue(register), op));
		}
		/// <summary>
		/// Emulates the ADC operation.
		/// </summary>
		/// <param name="register">Register to be modified.</param>
		/// <param name="op">Operand to be used in operation to modify the register.</param>
		public void ADC(XRegister register, ushort op) {
			SetRegisterValue(register, this.Adc(GetRegisterValue(register), op));
		}
		public void ADD(ref byte value, byte op) {
			value = this.Add(value, op);
		}
		public void ADD(XRegister register, ushort op) {
			SetRegisterValue(register, this.Add(GetRegisterValue(register), op));
		}
		public void MOV(EXRegister register, uint value) {
			SetRegisterValue(register, value);
		}
		public void MOV(XRegister register, ushort value) {
			SetRegisterValue(register, value);
		}
		public void RCR(XRegister register, ushort op) {
			SetRegisterValue(register, this.Rcr(GetRegisterValue(register), op));
		}
		public void ROR(XRegister register, ushort op) {
			SetRegisterValue(register, this.Ror(GetRegisterValue(register), op));
		}
		public void SHL(XRegister register, ushort op) {
			SetRegisterValue(register, this.Shl(GetRegisterValue(register), op));
		}
		public void SHR(EXRegister register, int op) {
			SetRegisterValue(register, this.Shr(GetRegisterValue(register), op));
		}
		public void SHR(XRegister register, ushort op) {
			SetRegisterValue(register, Shr(GetRegisterValue(register), op));
		}
		public void SUB(ref byte value, byte op) {
			value = this.Sub(value, op);
		}
		public void SUB(Register register, byte op) {
			SetRegisterValue(register, this.Sub(GetRegisterValue(register), op));
		}
		public void XCHG(Register register1, Register register2) {
			// The first value is saved before it is overwritten; otherwise both registers would
			// end up holding register2.
			byte value = GetRegisterValue(register1);
			SetRegisterValue(register1, GetRegisterValue(register2));
			SetRegisterValue(register2, value);
		}
		public void XOR(EXRegister register, uint op) {
			SetRegisterValue(register, this.Xor(GetRegisterValue(register), op));
		}
		public void XOR(XRegister register, ushort op) {
			SetRegisterValue(register, this.Xor(GetRegisterValue(register), op));
		}
		public void XOR(Register register, byte op) {
			SetRegisterValue(register, this.Xor(GetRegisterValue(register), op));
		}

		
		/// <summary>
		/// Read or write access to the CPU register ECX.
		/// </summary>
		public uint ECX {
			get { return ecx; }
			set { ecx = value; }
		}
		
		/// <summary>
		/// Returns the CPU register AX.
		/// </summary>
		public ushort AX {
			get { return GetLWord(eax); }
		}
		/// <summary>
		/// Returns the CPU register BL.
		/// </summary>
		public byte BL {
			get { return GetLByte(ebx); }
		}
		/// <summary>
		/// Returns the CPU register BH.
		/// </summary>
		public byte BH {
			get { return GetHByte(ebx); }
		}
		/// <summary>
		/// Returns the CPU register BX.
		/// </summary>
		public ushort BX {
			get { return GetLWord(ebx); }
		}
		/// <summary>
		/// Returns the CPU register DH.
		/// </summary>
		public byte DH {
			get { return GetHByte(edx); }
		}
		/// <summary>
		/// Returns the CPU register DL.
		/// </summary>
		public byte DL {
			get { return GetLByte(edx); }
		}
		/// <summary>
		/// Returns the CPU register DX.
		/// </summary>
		public ushort DX {
			get { return GetLWord(edx); }
		}
		/// <summary>
		/// Returns the Parity flag.
		/// </summary>
		public bool Parity {
			get { return parity; }
		}

		/// <summary>
		/// Initializes this emulation of a CPU.
		/// </summary>
		static CPU() {
			parityTable = CalcParityTable();
		}

		/// <summary>
		/// Counts set bits across all 32 bits. True means even, so 0 gives true.
		/// </summary>
		internal static bool CalcParity2(uint value) {
			bool parity = true;
			for (int i = 0; i < 32; i++) {
				if (value % 2  != 0)
					parity = !parity;
				value >>= 1;
			}
			return parity;
		}

		internal static bool CalcParity(byte value) {
			return parityTable[value];
		}

		/// <summary>
		/// The four byte flags are chained so the result is true when the count of set bits over
		/// all 32 bits is even, as in CalcParity2. For 0x0101 the two low bytes are odd and the
		/// upper two even: false ^ !false ^ !true ^ !true gives true.
		/// </summary>
		internal static bool CalcParity(uint value) {
			return parityTable[(byte)(value & 0xff)] 
				^ !parityTable[(byte)((value >> 8)  & 0xff)]
				^ !parityTable[(byte)((value >> 16) & 0xff)] 
				^ !parityTable[(byte)((value >> 24) & 0xff)];
		}
		/// <summary>
		/// Builds a 256-entry lookup whose entry is true when its index has an even number of set
		/// bits, the x86 parity-flag rule. 0x03 maps to true and 0x01 to false.
		/// </summary>
		private static bool[] CalcParityTable()
		{
			bool[] table = new bool[0x100];
			for (int i = 0; i < 0x100; i++)
			{
				int ones = 1;
				bool parity = true;
				for (int j = 0; j < 8; j++)
				{
					if ((i & ones) != 0)
						parity = !parity;
					ones <<= 1;
				}
				table[i] = parity;
			}
			return table;
		}
		private byte GetRegisterValue(Register register) {
			switch ((Register)register) {
				case Register.AH:
					return GetHByte(eax);
				case Register.AL:
					return GetLByte(eax);
				case Register.BH:
					return GetHByte(ebx);
				case Register.BL:
					return GetLByte(ebx);
				case Register.CH:
					return GetHByte(ecx);
				case Register.CL:
					return GetLByte(ecx);
				case Register.DH:
					return GetHByte(edx);
				case Register.DL:
					return GetLByte(edx);
				// Any value outside the eight named registers throws instead of touching a
				// register.
				default:
					throw new Exception("Invalid register");
			}
		}
		private ushort GetRegisterValue(XRegister register) {
			switch (register) {
				case XRegister.AX:
					return GetLWord(eax);
				case XRegister.BX:
					return GetLWord(ebx);
				case XRegister.CX:
					return GetLWord(ecx);
				case XRegister.DX:
					return GetLWord(edx);
				default:
					throw new Exception("Invalid register");
			}
		}
		private uint GetRegisterValue(EXRegister register) {
			switch (register) {
				case EXRegister.EAX:
					return eax;
				case EXRegister.EBX:
					return ebx;
				case EXRegister.ECX:
					return ecx;
				case EXRegister.EDX:
					return edx;
				default:
					throw new Exception("Invalid register");
			}
		}
		
		
		private void SetRegisterValue(Register register, byte value) {
			switch ((Register)register) {
				case Register.AH:
					SetHByte(ref eax, value);
					break;
				case Register.AL:
					SetLByte(ref eax, value);
					break;
				case Register.BH:
					SetHByte(ref ebx, value);
					break;
				case Register.BL:
					SetLByte(ref ebx, value);
					break;
				case Register.CH:
					SetHByte(ref ecx, value);
					break;
				case Register.CL:
					SetLByte(ref ecx, value);
					break;
				case Register.DH:
					SetHByte(ref edx, value);
					break;
				case Register.DL:
					SetLByte(ref edx, value);
					break;
				default:
					throw new Exception("Invalid register");
			}
		}
		private void SetRegisterValue(XRegister register, ushort value) {
			switch (register) {
				case XRegister.AX:
					SetLWord(ref eax, value);
					break;
				case XRegister.BX:
					SetLWord(ref ebx, value);
					break;
				case XRegister.CX:
					SetLWord(ref ecx, value);
					break;
				case XRegister.DX:
					SetLWord(ref edx, value);
					break;
				default:
					throw new Exception("Invalid register");
			}
		}
		private void SetRegisterValue(EXRegister register, uint value) {
			switch (register) {
				case EXRegister.EAX:
					eax = value;
					break;
				case EXRegister.EBX:
					ebx = value;
					break;
				case EXRegister.ECX:
					ecx = value;
					break;
				case EXRegister.EDX:
					edx = value;
					break;
				default:
					throw new Exception("Invalid register");
			}
		}

		/// <summary>
		/// Returns the high 8 bits of the low 16 bits of the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>High 8 bits of low 16 bits of the given value.</returns>
		private byte GetHByte(uint value) {
			// Keeps bits 8..15 only, so 0x12345678 yields 0x56.
			return (byte)((value & 0xff00) / 0x100);
		}
		/// <summary>
		/// Returns the low 8 bits of the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The low 8 bits of the given value.</returns>
		private byte GetLByte(uint value) {
			return (byte) (value & 0xff);
		}
		/// <summary>
		/// Returns the low 16 bits of the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <returns>The low 16 bits of the given value.</returns>
		private ushort GetLWord(uint value) {
			return (ushort) (value & 0xffff);
		}


		/// <summary>
		/// Replaces the lower 8 bits of the given value with the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="b">8 bit value that is copied to the given value.</param>
		private void SetLByte(ref uint value, byte b) {
			// Addition acts as OR here because the low byte was cleared first.
			value = (value & 0xffffff00) + b;
		}
		/// <summary>
		/// Replaces the lower 16 bits of the given value with the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="w">16 bit value that is copied to the given value.</param>
		private void SetLWord(ref uint value, ushort w) {
			value = (value & 0xffff0000) + w;
		}
		/// <summary>
		/// Replaces the higher 8 bits of the given value with the given value.
		/// </summary>
		/// <param name="value">The value.</param>
		/// <param name="b">8 bit value that is copied to the given value.</param>
		private void SetHByte(ref uint value, byte b) {
			// Bits 8..15 are cleared before the new byte is added, so 0x12345678 with 0xAB gives
			// 0x1234AB78.
			value = (value & 0xffff00ff) + (uint)(b * 0x100);
		}

		private byte Adc(byte sum1, byte sum2) {
			// The sum ranges from 0 to 0x1FF. For 0xFF + 0x00 with carry in it is 0x100, so the
			// byte result is 0 with carry and zero set.
			int sum = (sum1 + sum2 + (this.carry ? 1 : 0));
			this.overflow = sum > 0xff;
			this.carry = sum > 0xff;
			this.sign = (sbyte)sum < 0;
			this.zero = (byte)sum == 0;
			this.parity = CalcParity((byte)sum);
			return (byte)sum;
		}
		private ushort Adc(ushort sum1, ushort sum2) {
			int sum = (sum1 + sum2 + (this.carry ? 1 : 0));
			this.overflow = sum > 0xffff;
			this.carry = sum > 0xffff;
			this.sign = (short)sum < 0;
			this.zero = (ushort)sum == 0;
			// Only the low byte of the result feeds parity, as on x86.
			this.parity = CalcParity(GetLByte((ushort)sum));
			return (ushort)sum;
		}
		private byte Add(byte sum1, byte sum2) {
			ushort sum = (ushort)(sum1 + sum2);
			this.overflow = sum > 0xff;
			this.carry = sum > 0xff;
			this.sign = (sbyte)(byte)sum < 0;
			this.zero = (byte)sum == 0;
			this.parity = CalcParity((byte)sum);
			return (byte)sum;
		}
		private ushort Add(ushort sum1, ushort sum2) {
			uint sum = (uint)((uint)sum1 + (uint)sum2);
			this.overflow = sum > 0xffff;
			this.carry = sum > 0xffff;
			this.sign = (short)(ushort)sum < 0;
			this.zero = (ushort)sum == 0;
			this.parity = CalcParity(GetLByte((ushort)sum));
			return (ushort)sum;
			}
		private ushort Rcr(ushort value, int count) {
			ushort result = value;

			if (count == 1) {
				this.overflow = ((this.carry && result > 0x7fff) || (!this.carry && !(value > 0x7fff)));
			}
			// Carry rotates through: each step moves bit 0 into carry and the previous carry into
			// bit 15. With value 0x0001, carry clear and count 1, the result is 0x0000 with carry
			// set.
			for (int i = 0; i < count; i++) {
				bool lowBit = !((result % 2) == 0);
				result >>= 1;
				if (this.carry) 
					result |= 0x8000;
				this.carry = lowBit;
			}
			return result;
		}
		private ushort Ror(ushort value, int count) {
			ushort result = value;

			if (count == 1) {
				this.overflow = ((this.carry && result > 0x7fff) || (!this.carry && !(value > 0x7fff)));
			}
			// Bit 0 wraps round to bit 15 without passing through carry, so 0x0001 becomes 0x8000.
			// The loop never changes carry.
			for (int i = 0; i < count; i++) {
				bool lowBit = !((result % 2) == 0);
				result >>= 1;
				if (lowBit) 
					result |= 0x8000;
			}
			return result;
		}
		private ushort Shl(ushort value, int count) {
			ushort result = value;
			if (count > 0) {
				for (int i = 0; i < count; i++) {
					// Carry keeps only the bit shifted out in the last step, which for a count of
					// 1 is the old bit 15. A count of 0 or less leaves the value and the flags
					// unchanged.
					if (i == count - 1) {
						this.carry = (short)result < 0;
					}
					result <<= 1;
				}
				this.zero = result == 0;
				this.sign = false;
				this.parity = CalcParity(result);
			}
			return result;
		}
		private ushort Shr(ushort value, int count) {
			ushort result = value;
			if (count > 0) {
				for (int i = 0; i < count; i++) {
					// Carry becomes the last bit shifted out; with count 1 that is the old bit 0.
					if (i == count - 1) {
						this.carry = !((result % 2) == 0);
					}
					result >>= 1;
				}
				this.zero = result == 0;
				this.sign = false;
				this.parity = CalcParity(result);
			}
			return result;
		}
		private uint Shr(uint value, int count) {
			uint result = value;
			if (count > 0) {
				for (int i = 0; i < count; i++) {
					if (i == count - 1) {
						this.carry = !((result % 2) == 0);
					}
					result >>= 1;
				}
				this.zero = result == 0;
				this.sign = false;
				this.parity = CalcParity(result);
			}
			return result;
		}
		private byte Sub(byte value, byte op) {
			// The difference is taken in int and cast to ushort, so a borrow wraps to 0xFF01 or
			// above. 0x01 - 0x02 gives 0xFFFF, which sets carry and returns 0xFF.
			ushort result = (ushort)(value - op);
			this.carry = result > byte.MaxValue;
			this.overflow = result > byte.MaxValue;
			this.zero = result == 0;
			this.sign = (sbyte)result < 0;
			return (byte)result;
		}
		private byte Xor(byte value, byte op) {
			byte result = (byte)(value ^ op);
			this.carry = false;
			this.overflow = false;
			this.zero = result == 0;
			this.sign = result < 0;
			this.parity = CalcParity(result);
			return result;
			}
		private ushort Xor(ushort value, ushort op) {
			ushort result = (ushort)(value ^ op);
			this.carry = false;
			this.overflow = false;
			this.zero = result == 0;
			this.sign = (short)result < 0;
			this.parity = CalcParity(result);
			return result;
			}
		private uint Xor(uint value, uint op) {
			uint result = (value ^ op);
			this.carry = false;
			this.overflow = false;
			this.zero = result == 0;
			this.sign = (short)result < 0;
			this.parity = CalcParity(result);
			return result;
			}
	}
}
