using Fenviria.Utilities;

namespace Fenviria.Utilities
{
	/// <summary>
	/// Calls on one instance share a single CPU and its state, so they must not overlap.
	/// </summary>
	internal class TurboDBCrypt
	{
		CPU cpu;
		
		public TurboDBCrypt() {
			cpu = new CPU();
		}

		/// <summary>
		/// The 32-bit code is split into BX (low word) and DX (high word), so 0x12345678 gives BX
		/// 0x5678 and DX 0x1234. Bytes index..index+size-1 are changed in place.
		/// </summary>
		public void Encrypt3(byte[] data, int index, int size, uint code) {
			// init
			cpu.Reset(); // XOR EAX, EAX
			cpu.XOR(CPU.EXRegister.ECX, cpu.ECX);
			cpu.MOV(CPU.EXRegister.EAX, code);
			cpu.MOV(CPU.XRegister.BX, cpu.AX);
			cpu.SHR(CPU.EXRegister.EAX, 0x10);
			cpu.MOV(CPU.XRegister.DX, cpu.AX);
			cpu.MOV(CPU.XRegister.CX, (ushort)size);

			// encode 1
			ushort bxtmp = cpu.BX, dxtmp = cpu.DX;
			for (int i = index; i < index + size; i++) {
				// Encoding algorithm
				cpu.ADD(CPU.XRegister.DX, 0x99AB);	// ADD		DX, 99ABh
				cpu.ADC(CPU.XRegister.BX, 0xBE0F);	// ADC		BX, BE0Fh
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				// Adds the carry that RCR shifted out of DX bit 0 into BL only. An overflow of BL
				// is dropped and never reaches BH. The parity tested next is that of the new BL.
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) { 					// JP
					cpu.XOR(CPU.XRegister.BX, 0x3496);	// XOR	BX, 3496h
					cpu.XOR(CPU.XRegister.DX, 0xE538);	// XOR	DX, E538h
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG	BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR	DX, 1
				}			
				// Encryption adds DH and then feeds the resulting ciphertext byte into BL, so BL
				// and DH evolve from the ciphertext.
				cpu.ADD(ref data[i], cpu.DH);		// ADD		AL, DH
				cpu.XOR(CPU.Register.BL, data[i]);	// XOR		BL, [EDI]
				cpu.XOR(CPU.Register.DH, cpu.BL);	// XOR		DH, BL
			}
			// encode2
			cpu.MOV(CPU.XRegister.DX, dxtmp);
			cpu.MOV(CPU.XRegister.BX, bxtmp);
			for (int i = index + size - 1; i >= index; i--) {
				// Encoding algorithm
				cpu.ADD(CPU.XRegister.DX, 0x2347);	// ADD		DX, 2347h
				cpu.ADC(CPU.XRegister.BX, 0xCD15);	// ADC		BX, CD15h
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) {	 				// JP
					cpu.XOR(CPU.XRegister.BX, 0x27BE);	// XOR		BX, 27BEh
					cpu.XOR(CPU.XRegister.DX, 0x83AD);	// XOR		DX, 83ADh
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG		BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR		DX, 1
				}
				cpu.ADD(ref data[i], cpu.DH);		// ADD		AL, DH
				cpu.XOR(CPU.Register.BL, data[i]);	// XOR		BL, [EDI]
				cpu.XOR(CPU.Register.DH, cpu.BL);	// XOR		DH, BL
			}
			// encode 3
			cpu.MOV(CPU.XRegister.DX, dxtmp);
			cpu.MOV(CPU.XRegister.BX, bxtmp);
			for (int i = index; i < index + size; i++) {
				// Encoding algorithm
				cpu.ADD(CPU.XRegister.DX, 0x1D21);	// ADD		DX, 1D21h
				cpu.ADC(CPU.XRegister.BX, 0x46F8);	// ADC		BX, 46F8h
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) {					// JP
					cpu.XOR(CPU.XRegister.BX, 0x733F);	// XOR		BX, 733Fh
					cpu.XOR(CPU.XRegister.DX, 0x87B7);	// XOR		DX, 87B7h
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG		BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR		DX, 1
				}
				cpu.ADD(ref data[i], cpu.DH);		// ADD		AL, DH
				cpu.XOR(CPU.Register.BL, data[i]);	// XOR		BL, [EDI]
				cpu.XOR(CPU.Register.DH, cpu.BL);	// XOR		DH, BL
			}
		}
		/// <summary>
		/// Undoes Encrypt3 by running its passes in reverse order: pass three, then the backward
		/// pass, then pass one, each with its own constants.
		/// </summary>
		public void Decrypt3(byte[] data, int index, int size, uint code) {
			// init
			cpu.Reset(); // XOR EAX, EAX
			cpu.XOR(CPU.EXRegister.ECX, cpu.ECX);
			cpu.MOV(CPU.EXRegister.EAX, code);
			cpu.MOV(CPU.XRegister.BX, cpu.AX);
			cpu.SHR(CPU.EXRegister.EAX, 0x10);
			cpu.MOV(CPU.XRegister.DX, cpu.AX);

			// decode 3
			ushort bxtmp = cpu.BX, dxtmp = cpu.DX;
			for (int i = index; i < index + size; i++) {
				// Decoding algorithm
				cpu.ADD(CPU.XRegister.DX, 0x1D21);	// ADD		DX, 1D21h
				cpu.ADC(CPU.XRegister.BX, 0x46F8);	// ADC		BX, 46F8h
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) {					// JP
					cpu.XOR(CPU.XRegister.BX, 0x733F);	// XOR		BX, 733Fh
					cpu.XOR(CPU.XRegister.DX, 0x87B7);	// XOR		DX, 87B7h
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG		BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR		DX, 1
				}
				// BL takes the ciphertext byte before DH is subtracted, so the key state follows
				// the same values it had during encryption.
				cpu.XOR(CPU.Register.BL, data[i]);
				cpu.SUB(ref data[i], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}
			// decode 2
			cpu.MOV(CPU.XRegister.BX, bxtmp);
			cpu.MOV(CPU.XRegister.DX, dxtmp);
			for (int i = index + size - 1; i >= index; i--) {
				// Decoding algorithm
				cpu.ADD(CPU.XRegister.DX, 0x2347);	// ADD		DX, 2347h
				cpu.ADC(CPU.XRegister.BX, 0xCD15);	// ADC		BX, CD15h
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) {	 				// JP
					cpu.XOR(CPU.XRegister.BX, 0x27BE);	// XOR		BX, 27BEh
					cpu.XOR(CPU.XRegister.DX, 0x83AD);	// XOR		DX, 83ADh
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG		BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR		DX, 1
				}
				cpu.XOR(CPU.Register.BL, data[i]);
				cpu.SUB(ref data[i], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}
			// decode1
			cpu.MOV(CPU.XRegister.BX, bxtmp);
			cpu.MOV(CPU.XRegister.DX, dxtmp);
			for (int i = index; i < index + size; i++) {
				// Decoding algorithm
				cpu.ADD(CPU.XRegister.DX, 0x99AB);	// ADD		DX, 99ABh
				cpu.ADC(CPU.XRegister.BX, 0xBE0F);	// ADC		BX, BE0Fh
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) { 					// JP
					cpu.XOR(CPU.XRegister.BX, 0x3496);	// XOR		BX, 3496h
					cpu.XOR(CPU.XRegister.DX, 0xE538);	// XOR		DX, E538h
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG		BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR		DX, 1
				}
				cpu.XOR(CPU.Register.BL, data[i]);
				cpu.SUB(ref data[i], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}
		}
		/// <summary>
		/// delta must be 1 or -1, because with another step i can jump over lastIndex and the !=
		/// test never stops. For index 4 and size 3, the forward walk visits 4, 5, 6 and the
		/// backward walk visits 6, 5, 4. A size of 0 runs no steps.
		/// </summary>
		private void DecryptLoop2(byte[] data, int index, int size, ushort c1, ushort c2, ushort c3, ushort c4, int delta) {
			int firstIndex = delta > 0 ? index : index + size - 1;
			int lastIndex = delta > 0 ? index + size : index - 1;
			for (int i = firstIndex; i != lastIndex; i += delta) {
				// Decoding algorithm
				cpu.ADD(CPU.XRegister.DX, c1);		// ADD		DX, c1
				cpu.ADC(CPU.XRegister.BX, c2);		// ADC		BX, c2
				cpu.SHL(CPU.XRegister.BX, 1);		// SHL		BX, 1
				cpu.RCR(CPU.XRegister.DX, 1);		// RCR		DX, 1
				cpu.ADC(CPU.Register.BL, 0);		// ADC		BL, 0
				if (cpu.Parity) {					// JP
					cpu.XOR(CPU.XRegister.BX, c3);	// XOR		BX, c3
					cpu.XOR(CPU.XRegister.DX, c4);	// XOR		DX, c4
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);			// XCHG		BH, DL
					cpu.ROR(CPU.XRegister.DX, 1);		// ROR		DX, 1
				}
				cpu.XOR(CPU.Register.BL, data[i]);	// XOR		BL, [EDI]
				cpu.SUB(ref data[i], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);	// XOR		DH, BL
			}
		}
		public void Decrypt2(byte[] data, int index, int size, uint code) {
			// init
			cpu.Reset(); // XOR EAX, EAX
			cpu.XOR(CPU.EXRegister.ECX, cpu.ECX);
			cpu.MOV(CPU.EXRegister.EAX, code);
			cpu.MOV(CPU.XRegister.BX, cpu.AX);
			cpu.SHR(CPU.EXRegister.EAX, 0x10);
			cpu.MOV(CPU.XRegister.DX, cpu.AX);
			ushort bxtmp = cpu.BX, dxtmp = cpu.DX;
			DecryptLoop2(data, index, size, 0x1D21, 0x46F8, 0x733F, 0x87B7, 1);
			cpu.MOV(CPU.XRegister.BX, bxtmp);
			cpu.MOV(CPU.XRegister.DX, dxtmp);
			DecryptLoop2(data, index, size, 0x2347, 0xCD15, 0x27BE, 0x83AD, -1);
			cpu.MOV(CPU.XRegister.BX, bxtmp);
			cpu.MOV(CPU.XRegister.DX, dxtmp);
			DecryptLoop2(data, index, size, 0x99AB, 0xBE0F, 0x3496, 0xE538, 1);
		}
		/// <summary>
		/// Performs the emulated instruction steps directly on locals. Because bx and dx are passed
		/// by value, each call starts again from the key halves.
		/// </summary>
		private void EncryptDecryptLoop1(byte[] data, int index, int size, 
			ushort bx, ushort dx, ushort c1, ushort c2, ushort c3, ushort c4, int delta, bool decrypt) {
			bool carry;
			bool lowBit;
			int firstIndex = delta > 0 ? index : index + size - 1;
			int lastIndex = delta > 0 ? index + size : index - 1;
			int dest;
			for (int i = firstIndex; i != lastIndex; i += delta) {
				// Decoding algorithm
				dest = dx + c1;
				carry = dest > 0xffff;
				dx = (ushort)dest;
				dest = bx + c2 + (carry ? 1 : 0);
				carry = dest > 0xffff;
				bx = (ushort)dest;
				// SHL BX, 1 makes carry the old bit 15, which then enters bit 15 of DX.
				carry = bx >= 0x8000;
				bx <<= 1;
				lowBit = (dx & 1) != 0;
				dx >>= 1;
				if (carry)
						dx |= 0x8000;
				carry = lowBit;
				if (carry)
						bx = (ushort)((bx & 0xff00) | (byte) (((byte)bx) + 1));
				if (CPU.CalcParity((byte)bx)) {
					bx ^= c3;
					dx ^= c4;
					dest = bx;
					// XCHG BH, DL moves the old high byte of bx, kept in dest, into the low byte
					// of dx.
					bx = (ushort)((bx & 0xff) | (((byte)dx) << 8));
					dx = (ushort)((dx & 0xff00) | (dest >> 8));
					carry = (dx & 1) != 0;
					dx >>= 1;
					if (carry)
						dx |= 0x8000;
				}
				if (decrypt) {
					// Decryption feeds the ciphertext into bx before subtracting. Encryption adds
					// first and then feeds in the new ciphertext, so both directions see the same
					// values.
					bx ^= data[i];
					data[i] -= (byte) (dx >> 8);
				} else {
					data[i] += (byte) (dx >> 8);
					bx ^= data[i];
				}
				dx ^= (ushort) (((byte) bx) << 8);
			}
		}
		/// <summary>
		/// Three passes from the same key run forward, backward, then forward. Decrypt must apply
		/// the same constant sets in reverse order.
		/// </summary>
		public void Encrypt(byte[] data, int index, int size, uint code) {
			ushort bx = (ushort)code;
			ushort dx = (ushort)(code >> 16);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x99AB, 0xBE0F, 0x3496, 0xE538, 1, false);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x2347, 0xCD15, 0x27BE, 0x83AD, -1, false);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x1D21, 0x46F8, 0x733F, 0x87B7, 1, false);
		}

		public void Decrypt(byte[] data, int index, int size, uint code) {
			ushort bx = (ushort)code;
			ushort dx = (ushort)(code >> 16);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x1D21, 0x46F8, 0x733F, 0x87B7, 1, true);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x2347, 0xCD15, 0x27BE, 0x83AD, -1, true);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x99AB, 0xBE0F, 0x3496, 0xE538, 1, true);
		}
	}
}
