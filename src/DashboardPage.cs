using System;

namespace ZenmeDex
{
    public class DashboardPage : PageBase
    {
        public DashboardPage(Action openSale, Action openProducts, Action openCustomers, Action openReports, Action openBackup, Action openSettings) { Tag = "Ana Panel"; }
    }
}
