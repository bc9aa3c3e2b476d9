/*
 * Declares three product price modes, numbered 0 to 2 by order.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;

namespace AltaVo.Views.Products
{
    public enum ProductPriceMode { Retail, Purchase, Cost }
}
