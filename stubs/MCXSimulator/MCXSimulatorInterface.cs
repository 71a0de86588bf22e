// Stand-in for the controller simulator's interface library (MCXSimulator). The simulator is a host
// program that is not available here: this keeps its virtual COM ports and its virtual CAN as in-memory
// queues, one each way, so that the bridge runs. The Controller* members play the simulated controller.
using System;
using System.Collections.Generic;

namespace MCXSimulator {
	public class MCXSimulatorInterface {
		private static Dictionary<byte, Queue<byte>> comFromController = new Dictionary<byte, Queue<byte>>();
		private static Dictionary<byte, Queue<byte>> comToController = new Dictionary<byte, Queue<byte>>();
		private static Queue<Tuple<uint, byte, byte[]>> canFromController = new Queue<Tuple<uint, byte, byte[]>>();
		private static Queue<Tuple<uint, byte, byte[]>> canToController = new Queue<Tuple<uint, byte, byte[]>>();
		private static object sync = new object();

		public MCXSimulatorInterface(int instance, object owner, bool connect) {
		}
		public void InvokeReset() {
			lock (sync) {
				comFromController.Clear();
				comToController.Clear();
				canFromController.Clear();
				canToController.Clear();
			}
		}
		public void InvokeDone() {
		}

		private static Queue<byte> Port(Dictionary<byte, Queue<byte>> ports, byte port) {
			if (!ports.ContainsKey(port)) ports[port] = new Queue<byte>();
			return ports[port];
		}
		public static void WriteToVCom(byte port, int count, byte[] data) {
			lock (sync) {
				for (int i = 0; i < count; ++i) Port(comToController, port).Enqueue(data[i]);
			}
		}
		public static int ReadFromVCom(byte port, int hostComPort, byte[] buffer) {
			lock (sync) {
				Queue<byte> q = Port(comFromController, port);
				int count = 0;
				while (q.Count > 0 && count < buffer.Length) buffer[count++] = q.Dequeue();
				return count;
			}
		}
		public static void WriteToVCAN(uint cobid, byte ext, byte sz, byte[] data) {
			byte[] frame = new byte[sz];
			Array.Copy(data, frame, sz);
			lock (sync) canToController.Enqueue(Tuple.Create(cobid, ext, frame));
		}
		public static int ReadFromVCAN(out uint cobid, out byte ext, out byte sz, byte[] buffer) {
			cobid = 0; ext = 0; sz = 0;
			lock (sync) {
				if (canFromController.Count == 0) return 0;
				Tuple<uint, byte, byte[]> frame = canFromController.Dequeue();
				cobid = frame.Item1;
				ext = frame.Item2;
				sz = (byte)frame.Item3.Length;
				frame.Item3.CopyTo(buffer, 0);
				return 1;
			}
		}

		// The simulated controller: what it sends out of a port or onto the virtual CAN, and what it received.
		public static void ControllerWriteCom(byte port, byte[] data) {
			lock (sync) {
				foreach (byte b in data) Port(comFromController, port).Enqueue(b);
			}
		}
		public static byte[] ControllerReadCom(byte port) {
			lock (sync) {
				byte[] data = Port(comToController, port).ToArray();
				Port(comToController, port).Clear();
				return data;
			}
		}
		public static void ControllerWriteCAN(uint cobid, byte ext, byte[] data) {
			lock (sync) canFromController.Enqueue(Tuple.Create(cobid, ext, data));
		}
		public static Tuple<uint, byte, byte[]> ControllerReadCAN() {
			lock (sync) return canToController.Count > 0 ? canToController.Dequeue() : null;
		}
	}
}
