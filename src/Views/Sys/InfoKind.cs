/*
 * Declares four info kinds, numbered 0 to 3 by order.
 */
using System.Windows;
using System.Windows.Controls;

namespace AltaVo.Views.Sys
{
    public enum InfoKind { CheckUpdate, Upgrade, Contact, About }
}
