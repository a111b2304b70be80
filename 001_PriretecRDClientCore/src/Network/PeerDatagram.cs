/*
 * Bundles a datagram's kind, byte buffer, length and source endpoint into one immutable value.
 */
using System.Net;

namespace Priretec.RD.Client.Core.Network;

public readonly record struct PeerDatagram(DatagramKind Kind, byte[] Buffer, int Length, IPEndPoint Source);
