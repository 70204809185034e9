/*
 * A Value paired with its filter kind; ToString gives, for example, "Value = notepad.exe Type =
 * Blacklist".
 */
using System;

namespace GateKeeper.AppDock.Windows.Models
{
    public class Applications
    {
        public string Value { get; set; }
        public AppFilterType Type { get; set; }

        public override string ToString()
        {
            return $"Value = {Value} Type = {Type}";
        }
    }
}
