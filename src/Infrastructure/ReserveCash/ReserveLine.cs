/*
 * Holds one reserve-cash line with every value kept as a string; KindDisplay turns the kind into a
 * caption through CatalogItemKinds, treating a null kind as Goods.
 */
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Microsoft.Data.Sqlite;
using OutPOSt.Models;

namespace OutPOSt.Infrastructure.ReserveCash
{
    public sealed class ReserveLine
    {
        public string productId {get;set;}
        public string code {get;set;}
        public string name {get;set;}
        public string price {get;set;}
        public string quantity {get;set;}
        public string kind {get;set;}
        public string unit {get;set;}
        public string KindDisplay { get { return CatalogItemKinds.Caption(kind ?? "Goods"); } }
    }
}
