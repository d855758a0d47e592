/*
 * Bill categories with explicit numeric values 0 to 7, so each number stays fixed even if members
 * are reordered.
 */
using System.ComponentModel.DataAnnotations;

namespace Symero.Apart.Services.Inax
{

    public enum BillTypeEn
    {
        Water=0,
        Elec=1,
        Gas=2,
        Phone=3,
        Mobile=4,
        City=5,
        Tax=6,
        TrafficFines=7
    }
}
