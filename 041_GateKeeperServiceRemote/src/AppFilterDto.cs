/*
 * Request shapes bound by ApplicationsController: a typed app filter, and a process name and path.
 */
using System;

namespace GateKeeper.Service.Remote
{
    public class AppFilterDto
    {
        public String Value { get; set; }

        public AppFilterType Type { get; set; }
    }

    public class ShouldShowWindowDto
    {
        public String ProcessName { get; set; }
        public String ProcessPath { get; set; }
    }
}
