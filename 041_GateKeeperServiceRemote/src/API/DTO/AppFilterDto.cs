/*
 * Pairs a string filter value with one of three AppFilterType kinds, numbered 0 to 2 in declared
 * order.
 */
using System;

namespace GateKeeper.Service.Remote.API.DTO
{
    public enum AppFilterType
    {
        Blacklist,
        BlacklistFolder,
        Whitelist
    }

    public class AppFilterDto
    {
        public String Value { get; set; }
        public AppFilterType Type { get; set; }
    }
}
