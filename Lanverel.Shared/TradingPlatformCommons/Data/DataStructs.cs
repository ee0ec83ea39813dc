/*
 * Value-type keys for a commodity (exchange plus contract) and a dated contract, whose equality
 * and hashing ignore letter case, so for example "ABC" and "abc" reach the same dictionary entry.
 * Equals and GetHashCode both use OrdinalIgnoreCase, which keeps keys that compare equal on equal
 * hashes.
 */
using System;

namespace TradingPlatformCommons.Data
{
    public struct CommodityName
    {
        public string ExchangeName;
        public string ContractName;

        public CommodityName(string exchangeName, string contractName)
        {
            ExchangeName = exchangeName;
            ContractName = contractName;
        }
        public override int  GetHashCode()
        {
            // XOR of the two field hashes is order-insensitive, so swapping the exchange and
            // contract strings gives the same hash; Equals is what tells such keys apart.
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ExchangeName) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ContractName);
        }
        public override bool Equals (Object obj)
        {
            // Only another boxed CommodityName can pass, so a ContractFullName with matching
            // fields compares unequal.
            if (obj.GetType() != this.GetType()) return false;

            CommodityName item = (CommodityName)obj;
            if (ExchangeName.Equals(item.ExchangeName, System.StringComparison.OrdinalIgnoreCase) && ContractName.Equals(item.ContractName, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            else
            {
                return false;
            }
        }   
    }

    public struct ContractFullName
    {
        public string ExchangeName;
        public string ContractName;
        public string ContractDate;

        public ContractFullName(string ExchangeName, string ContractName, string ContractDate)
        {
            this.ExchangeName = ExchangeName;
            this.ContractName = ContractName;
            this.ContractDate = ContractDate;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(ExchangeName) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ContractName) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(ContractDate);
        }

        public override bool Equals(Object obj)
        {
            if (obj.GetType() != this.GetType()) return false;

            ContractFullName item = (ContractFullName)obj;
            if (ExchangeName.Equals(item.ExchangeName, System.StringComparison.OrdinalIgnoreCase) && ContractName.Equals(item.ContractName, System.StringComparison.OrdinalIgnoreCase) && ContractDate.Equals(item.ContractDate, System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        public override string ToString()
        {
            // The backslash is a char added between the strings, so fields E, C and D give E\C\D.
            return this.ExchangeName + '\\' + this.ContractName + '\\' + this.ContractDate;
        }
    }
}
