/*
 * Immutable record types for the PTR, SRV, TXT and A records that DnsMessage encodes and decodes;
 * each passes a name and TTL to DnsRecord.
 */
using System.Net;

namespace PixelShare.Services;

internal sealed record PtrRecord(string Name, uint Ttl, string Target) : DnsRecord(Name, Ttl);

internal sealed record SrvRecord(string Name, uint Ttl, int Port, string Target) : DnsRecord(Name, Ttl);

internal sealed record TxtRecord(string Name, uint Ttl, IReadOnlyDictionary<string, string> Values) : DnsRecord(Name, Ttl);

internal sealed record ARecord(string Name, uint Ttl, IPAddress Address) : DnsRecord(Name, Ttl);
