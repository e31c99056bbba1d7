/*
 * Declares two front-end contracts: one returns a list of layouts, the other exposes a WPF
 * element.
 */
using System.Collections.Generic;
using System.Windows;

namespace Artemis.FrontEnd.DetalharVistasFE
{
    public interface IFonteLayouts
    {
        IList<LayoutDaVista> Listar();
    }

    internal interface IJanelaComCartao
    {
        FrameworkElement Cartao { get; }
    }
}
