namespace Outpost.Reserve.V1
{
    /// <summary>
    /// Protobuf package of the reserve cloud's contracts. cloud-contracts.cs and
    /// ReserveCatalog.cs import the namespace but use none of its messages or its gRPC client:
    /// the desktop reaches the reserve cloud over HTTPS JSON (ReserveCatalogClient,
    /// ReserveCloudClient), so only the package itself is declared here.
    /// </summary>
    internal static class ReservePackage
    {
        internal const string Name = "outpost.reserve.v1";
    }
}
