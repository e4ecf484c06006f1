namespace PixelShare.Services;

/// <summary>A DNS record as discovery reads it: its name and how long it may be kept.</summary>
internal abstract record DnsRecord(string Name, uint Ttl);
