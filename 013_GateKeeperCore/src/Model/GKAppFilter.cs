/*
 * A single application filter rule, keyed by ID, whose Value string is read according to its
 * AppFilterType.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace GateKeeper.Core.Model
{
    public class GKAppFilter
    {
        [Key]
        public Guid ID { get; set; }
        public string Value { get; set; }
        public AppFilterType Type { get; set; }
    }
}
