/*
 * Runs queued Revit actions on Revit's external-event thread and describes the pixel and
 * millimetre geometry of a sheet drawn on a canvas. CPRequestHandler keeps one pending
 * ActionToExecute plus a locked linked-list queue. Enfileirar returns the list node as a token
 * that Remover can use to cancel the action before it runs. Execute runs the single action first,
 * then drains the queue in order, reporting each failure without stopping.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using Artemis.FrontEnd.Shared;
using CriarPranchasEngine;
using Autodesk.Revit.UI;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	public partial class MainWindowCP
	{
		private struct LASTINPUTINFO
		{
			public uint cbSize;
			public uint dwTime;
		}

		private delegate bool JanelaDaThread(nint hWnd, nint lParam);
	}
	public class CPRequestHandler : Autodesk.Revit.UI.IExternalEventHandler
	{
		public Action<UIApplication> ActionToExecute { get; set; }

		/// <summary>
		/// A null action enqueues nothing and returns null. With naFrente the action goes to the
		/// head, so it runs before everything already queued.
		/// </summary>
		public object Enfileirar(Action<UIApplication> acao, bool naFrente = false)
		{
			if (acao == null)
			{
				return null;
			}
			LinkedListNode<Action<UIApplication>> linkedListNode = new LinkedListNode<Action<UIApplication>>(acao);
			lock (_fila)
			{
				if (naFrente)
				{
					_fila.AddFirst(linkedListNode);
				}
				else
				{
					_fila.AddLast(linkedListNode);
				}
			}
			return linkedListNode;
		}

		public void Remover(object ficha)
		{
			if (!(ficha is LinkedListNode<Action<UIApplication>> linkedListNode))
			{
				return;
			}
			lock (_fila)
			{
				// Checking List makes a token whose node has already run, been removed or belongs
				// to another list a no-op.
				if (linkedListNode.List == _fila)
				{
					_fila.Remove(linkedListNode);
				}
			}
		}

		public void RemoverUltimo()
		{
			lock (_fila)
			{
				if (_fila.Count > 0)
				{
					_fila.RemoveLast();
				}
			}
		}

		public void Execute(UIApplication app)
		{
			Action<UIApplication> actionToExecute = ActionToExecute;
			// Clearing before the call means an action that assigns a new ActionToExecute keeps it
			// for the next Execute instead of having it wiped.
			ActionToExecute = null;
			if (actionToExecute != null)
			{
				try
				{
					actionToExecute(app);
				}
				catch (Exception ex)
				{
					Exception exception = ex;
					_AvisarFalha(exception);
				}
			}
			while (true)
			{
				Action<UIApplication> value;
				// Only the dequeue is locked, so a running action can enqueue more work, and this
				// same loop drains it.
				lock (_fila)
				{
					if (_fila.Count == 0)
					{
						break;
					}
					value = _fila.First!.Value;
					_fila.RemoveFirst();
				}
				try
				{
					value(app);
				}
				catch (Exception ex2)
				{
					Exception exception = ex2;
					_AvisarFalha(exception);
				}
			}
		}

		private readonly LinkedList<Action<UIApplication>> _fila = new LinkedList<Action<UIApplication>>();

		/// <summary>
		/// Each reporting step swallows its own exceptions, so a failing log or dialog never breaks
		/// the drain loop.
		/// </summary>
		private static void _AvisarFalha(Exception ex)
		{
			try
			{
				global::CriarVistas.DiagVistas.Erro("Criar Pranchas: ExternalEvent", ex);
			}
			catch
			{
			}
			try
			{
				DialogoAviso.Erro(null, "Tente de novo. Se o erro se repetir, feche a janela e abra a ferramenta de novo.", "O Revit não concluiu a ação pedida", new OpcoesAviso
				{
					Detalhes = ex?.Message
				});
			}
			catch
			{
			}
		}

		public string GetName()
		{
			return "Artemis Criar Pranchas Handler";
		}
	}
	[StructLayout(LayoutKind.Sequential)]
	public struct GeometriaFolha
	{
		public double CanvasW;

		public double CanvasH;

		public double LarguraMm;

		public double AlturaMm;

		public double Escala;

		public double OX;

		public double OY;

		public double FolhaW;

		public double FolhaH;

		public double MargemEsqPx;

		public double MargemTopPx;

		public double UtilW;

		public double UtilH;

		public double UtilWMm;

		public double UtilHMm;

		public List<RetMm> CarimboMm;

		public string FonteAreaUtil;

		/// <summary>
		/// Zero scale or an empty usable width or height marks the geometry unusable.
		/// </summary>
		public bool Valida => Escala > 0.0 && UtilW > 0.0 && UtilH > 0.0;

		public Rect AreaUtilPx => new Rect(OX + MargemEsqPx, OY + MargemTopPx, UtilW, UtilH);

		public Rect FolhaPx => new Rect(OX, OY, FolhaW, FolhaH);
	}
}
