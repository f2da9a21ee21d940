/*
 * Scrambles and unscrambles a byte range in place with a 32-bit key, using a keystream built from
 * 16-bit register operations named after x86 instructions. Each routine splits the key into a low
 * half (BX) and a high half (DX). It then runs three passes over data[index .. index+size-1]:
 * forward, backward, forward, each with its own four constants and each restarting from the same
 * key halves. Encrypt3, Decrypt3 and Decrypt2 drive the register emulator in the cpu field.
 * Encrypt and Decrypt write the same instruction sequence out as ushort arithmetic in
 * EncryptDecryptLoop1. Decryption runs the passes in reverse order with the inverse byte
 * operation.
 */
using System.Security;
using System.Security.Cryptography;
using Fenviria.Utilities;

namespace Fenviria.Utilities {
	internal class TurboDBCrypt {
		public TurboDBCrypt() {
			cpu = new CPU();
		}

		/// <summary>
		/// Each pass adds DH to the byte and then folds the resulting encrypted byte into BL, so
		/// the keystream for every later byte depends on output already written.
		/// </summary>
		public void Encrypt3(byte[] data, int index, int size, uint code) {

			cpu.Reset();

			cpu.XOR(CPU.EXRegister.ECX,cpu.ECX);
			// Key 0x12345678 gives BX = 0x5678 and DX = 0x1234. Both are saved so that the second
			// and third passes start from the same state as the first.
			cpu.MOV(CPU.EXRegister.EAX,code);
			cpu.MOV(CPU.XRegister.BX,cpu.AX);
			cpu.SHR(CPU.EXRegister.EAX,16);
			cpu.MOV(CPU.XRegister.DX,cpu.AX);
			cpu.MOV(CPU.XRegister.CX,(ushort)(size));
			ushort bx = cpu.BX;
			ushort dx = cpu.DX;


			for (int n=index; n < index+size; n++) {
				// Per-byte state update. A carry chain runs through DX and then BX, BX shifts left
				// with its top bit rotated into DX, and the bit leaving DX is added into BL. When
				// the parity test on BL succeeds, the state is also XORed with two constants, BH
				// and DL are swapped and DX is rotated.
				cpu.ADD (CPU.XRegister.DX, 0x99ab);
				cpu.ADC (CPU.XRegister.BX, 0xbe0f);
				cpu.SHL (CPU.XRegister.BX, 1);
				cpu.RCR (CPU.XRegister.DX, 1);
				cpu.ADC (CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR (CPU.XRegister.BX, 0x3496);
					cpu.XOR (CPU.XRegister.DX, 0xe538);
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);
					cpu.ROR( CPU.XRegister.DX, 1);
				}

				// DH is the keystream byte. XORing BL with the encrypted byte, and then DH with
				// BL, chains each output byte into the state used for the next one.
				cpu.ADD (ref data[n], cpu.DH);
				cpu.XOR (CPU.Register.BL, (byte)data[n]);
				cpu.XOR (CPU.Register.DH, cpu.BL);
			}


			// Restoring BX and DX resets the keystream; this second pass walks from the last byte
			// back to index.
			cpu.MOV(CPU.XRegister.DX,dx);
			cpu.MOV(CPU.XRegister.BX,bx);
			for (int n = (index + size - 1); n >= index; n--) {
				cpu.ADD (CPU.XRegister.DX, 0x2347);
				cpu.ADC (CPU.XRegister.BX, 0xcd15);
				cpu.SHL (CPU.XRegister.BX, 1);
				cpu.RCR (CPU.XRegister.DX, 1);
				cpu.ADC (CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR (CPU.XRegister.BX, 0x27be);
					cpu.XOR (CPU.XRegister.DX, 0x83ad);
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);
					cpu.ROR( CPU.XRegister.DX, 1);
				}
				cpu.ADD (ref data[n], cpu.DH);
				cpu.XOR (CPU.Register.BL, (byte)data[n]);
				cpu.XOR (CPU.Register.DH, cpu.BL);
			}

			cpu.MOV(CPU.XRegister.DX,dx);
			cpu.MOV(CPU.XRegister.BX,bx);
			for (int n=index; n < index+size; n++) {
				cpu.ADD (CPU.XRegister.DX, 0x1d21);
				cpu.ADC (CPU.XRegister.BX, 0x46f8);
				cpu.SHL (CPU.XRegister.BX, 1);
				cpu.RCR (CPU.XRegister.DX, 1);
				cpu.ADC (CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR (CPU.XRegister.BX, 0x733f);
					cpu.XOR (CPU.XRegister.DX, 0x87b7);
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);
					cpu.ROR( CPU.XRegister.DX, 1);
				}
				cpu.ADD (ref data[n], cpu.DH);
				cpu.XOR (CPU.Register.BL, (byte)data[n]);
				cpu.XOR (CPU.Register.DH, cpu.BL);
			}
		}


		/// <summary>
		/// Undoes Encrypt3 by running its passes last to first with the same constants. Within a
		/// pass, BL absorbs the still-encrypted byte before DH is subtracted, which rebuilds the
		/// same state sequence the encryptor produced.
		/// </summary>
		public void Decrypt3(byte[] data, int index, int size, uint code) {

			cpu.Reset();

			cpu.XOR(CPU.EXRegister.ECX,cpu.ECX);
			cpu.MOV(CPU.EXRegister.EAX,code);
			cpu.MOV(CPU.XRegister.BX,cpu.AX);
			cpu.SHR(CPU.EXRegister.EAX,16);
			cpu.MOV(CPU.XRegister.DX,cpu.AX);
			ushort bx = cpu.BX;
			ushort dx = cpu.DX;


			for (int n=index; n < index+size; n++) {
				cpu.ADD(CPU.XRegister.DX, 0x1d21);
				cpu.ADC(CPU.XRegister.BX, 0x46f8);
				cpu.SHL(CPU.XRegister.BX, 1);
				cpu.RCR(CPU.XRegister.DX, 1);
				cpu.ADC(CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR(CPU.XRegister.BX, 0x733f);
					cpu.XOR(CPU.XRegister.DX, 0x87b7);
					cpu.XCHG(CPU.Register.BH,CPU.Register.DL);
					cpu.ROR(CPU.XRegister.DX, 1);
				}

				cpu.XOR(CPU.Register.BL,(byte)data[n]);
				cpu.SUB(ref data[n], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}


			cpu.MOV(CPU.XRegister.BX,bx);
			cpu.MOV(CPU.XRegister.DX,dx);
			for (int n = (index+size-1); n >= index; n--) {
				cpu.ADD(CPU.XRegister.DX, 0x2347);
				cpu.ADC(CPU.XRegister.BX, 0xcd15);
				cpu.SHL(CPU.XRegister.BX, 1);
				cpu.RCR(CPU.XRegister.DX, 1);
				cpu.ADC(CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR(CPU.XRegister.BX, 0x27be);
					cpu.XOR(CPU.XRegister.DX, 0x83ad);
					cpu.XCHG(CPU.Register.BH,CPU.Register.DL);
					cpu.ROR(CPU.XRegister.DX, 1);
				}
				cpu.XOR(CPU.Register.BL,(byte)data[n]);
				cpu.SUB(ref data[n], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}

			cpu.MOV(CPU.XRegister.BX,bx);
			cpu.MOV(CPU.XRegister.DX,dx);
			for (int n = index; n < index+size; n++) {
				cpu.ADD(CPU.XRegister.DX, 0x99ab);
				cpu.ADC(CPU.XRegister.BX, 0xbe0f);
				cpu.SHL(CPU.XRegister.BX, 1);
				cpu.RCR(CPU.XRegister.DX, 1);
				cpu.ADC(CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR(CPU.XRegister.BX, 0x3496);
					cpu.XOR(CPU.XRegister.DX, 0xe538);
					cpu.XCHG(CPU.Register.BH,CPU.Register.DL);
					cpu.ROR(CPU.XRegister.DX, 1);
				}
				cpu.XOR(CPU.Register.BL,(byte)data[n]);
				cpu.SUB(ref data[n], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}
		}


		/// <summary>
		/// One emulated decryption pass used by Decrypt2. A delta of 1 walks from index up to
		/// index+size-1, and -1 walks back down. For size 0, src equals dst in either direction, so
		/// no byte is touched. For example, index 4, size 3 and delta -1 visit n = 6, 5, 4 and stop
		/// at 3.
		/// </summary>
		private void DecryptLoop2(byte[] data, int index, int size, ushort c1, ushort c2, ushort c3, ushort c4, int delta) {
			int src = delta > 0 ? index : (index + size - 1);
			int dst = delta > 0 ? (index + size) : (index - 1);
			for (int n = src; n != dst; n += delta) {
				cpu.ADD(CPU.XRegister.DX,c1);
				cpu.ADC(CPU.XRegister.BX,c2);
				cpu.SHL(CPU.XRegister.BX, 1);
				cpu.RCR(CPU.XRegister.DX, 1);
				cpu.ADC(CPU.Register.BL, 0);
				if (cpu.Parity) {
					cpu.XOR(CPU.XRegister.BX,c3);
					cpu.XOR(CPU.XRegister.DX,c4);
					cpu.XCHG(CPU.Register.BH, CPU.Register.DL);
					cpu.ROR(CPU.XRegister.DX, 1);
				}
				cpu.XOR(CPU.Register.BL, (byte)data[n]);
				cpu.SUB(ref data[n], cpu.DH);
				cpu.XOR(CPU.Register.DH, cpu.BL);
			}

		}
		/// <summary>
		/// Calls DecryptLoop2 with the same constant sets in the same order as Decrypt3, resetting
		/// BX and DX between passes.
		/// </summary>
		public void Decrypt2(byte[] data, int index, int size, uint code) {

			cpu.Reset();

			cpu.XOR(CPU.EXRegister.ECX,cpu.ECX);
			cpu.MOV(CPU.EXRegister.EAX,code);
			cpu.MOV(CPU.XRegister.BX,cpu.AX);
			cpu.SHR(CPU.EXRegister.EAX,16);
			cpu.MOV(CPU.XRegister.DX,cpu.AX);
			ushort bx = cpu.BX;
			ushort dx = cpu.DX;

			DecryptLoop2(data, index, size, 0x1d21, 0x46f8, 0x733f, 0x87b7,  1);
			cpu.MOV(CPU.XRegister.BX,bx);
			cpu.MOV(CPU.XRegister.DX,dx);
			DecryptLoop2(data, index, size, 0x2347, 0xcd15, 0x27be, 0x83ad, -1);
			cpu.MOV(CPU.XRegister.BX,bx);
			cpu.MOV(CPU.XRegister.DX,dx);
			DecryptLoop2(data, index, size, 0x99ab, 0xbe0f, 0x3496, 0xe538,  1);
		}








		/// <summary>
		/// One pass without the emulator. bx and dx are value copies, so each call starts from the
		/// caller's key halves and only data changes. The decrypt flag chooses between two orders:
		/// add DH and then mix the new byte into BL, or mix the incoming byte into BL and then
		/// subtract DH. In both cases BL absorbs the encrypted byte.
		/// </summary>
		private void EncryptDecryptLoop1(byte[] data, int index, int size, 
				ushort bx, ushort dx, ushort c1, ushort c2, 
				ushort c3, ushort c4, int delta, bool decrypt) {

			int src = delta > 0 ? index : (index + size - 1);
			int dst = delta > 0 ? (index + size) : (index - 1);
			for (int n = src; n != dst; n += delta) {
				unchecked {
					uint i;
					bool carry;

					// ADD DX,c1 followed by ADC BX,c2. For example, dx 0xF000 plus c1 0x1d21 is
					// 0x10D21, so dx becomes 0x0D21 and the carry adds 1 to bx + c2.
					i = (uint)(dx + c1); carry = i > ushort.MaxValue; dx = (ushort)i;
					i = (uint)(bx + c2 + (carry ? 1U : 0U)); carry = i > ushort.MaxValue; bx = (ushort)i;
					// SHL BX,1 then RCR DX,1: BX's top bit enters DX at bit 15, and DX's old bit 0
					// becomes the carry.
					carry = ((bx & 0x8000) > 0); bx <<= 1;
					bool lowBit = ((dx & 1) > 0); dx >>= 1; if (carry) dx |= 0x8000;
					carry = lowBit;
					// ADC BL,0 adds the carry to the low byte only, so 0x12FF becomes 0x1200 and
					// BH is unchanged.
					if (carry) bx = (ushort)((bx & 0xff00) | (byte)((byte)bx + 1));
					if (CPU.CalcParity((byte)bx)) {
						bx ^= c3;
						dx ^= c4;
						i = bx;
						// XCHG BH,DL, then ROR DX,1 moves bit 0 round to bit 15.
						bx = (ushort)((bx & 0xff) | ((dx & 0xff) << 8));
						dx = (ushort)((dx & 0xff00) | ((i & 0xff00) >> 8));
						carry = ((dx & 1) > 0); dx >>= 1; if (carry) dx |= 0x8000;
					}
				}

				if (decrypt) {
					bx ^= data[n];
					data[n] -= (byte)(dx >> 8);
				} else {
					data[n] += (byte)(dx >> 8);
					bx ^= data[n];
				}
				// XOR DH,BL feeds the encrypted byte just mixed into BL into the next keystream
				// byte.
				dx ^= (ushort)(((byte)bx) << 8);
			}

		}


		/// <summary>
		/// Uses the same three constant sets in the same order as Encrypt3, each pass starting from
		/// the key halves.
		/// </summary>
		public void Encrypt(byte[] data, int index, int size, uint code) {
			ushort bx=(ushort)code;
			ushort dx=(ushort)(code>>16);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x99ab, 0xbe0f, 0x3496, 0xe538, 1, false);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x2347, 0xcd15, 0x27be, 0x83ad, -1, false);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x1d21, 0x46f8, 0x733f, 0x87b7, 1, false);
		}


		/// <summary>
		/// Reverses Encrypt: same constant sets, opposite pass order, with the decrypt flag set.
		/// </summary>
		public void Decrypt(byte[] data, int index, int size,uint code) {
			ushort bx=(ushort)code;
			ushort dx=(ushort)(code>>16);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x1d21, 0x46f8, 0x733f, 0x87b7, 1, true);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x2347, 0xcd15, 0x27be, 0x83ad, -1, true);
			EncryptDecryptLoop1(data, index, size, bx, dx, 0x99ab, 0xbe0f, 0x3496, 0xe538, 1, true);
		}


		/// <summary>
		/// Register state used by the emulated routines. Each of them calls Reset first, so one
		/// instance cannot run two of them at the same time.
		/// </summary>
		private CPU cpu;
	}

}
