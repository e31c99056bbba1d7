/*
 * Draws a scaled preview of a group's sheet and template regions on a canvas, lets clicks on
 * regions cycle which group item fills them, and builds the editor strip for a template's name,
 * size, orientation, custom dimensions and margins. The methods share the window's state:
 * `_groups` with `_activeGroupIndex` and `_selectedGroupForPreview` for the grouping page, and
 * `_editingTemplate` for the editor fields. A region click goes to `_AssignItemToRegion`, which
 * changes `group.RegionAssignments` and then redraws the whole preview. The editor's millimetre
 * boxes write into `_editingTemplate` only when they lose focus, then refresh the editor canvas.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Artemis.Acesso;
using Artemis.Core;
using Autodesk.Revit.DB;
using CriarPranchasEngine;
using Artemis.FrontEnd.Shared;
using Grid = System.Windows.Controls.Grid;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace Artemis.FrontEnd.CriarPranchasFE
{
	public partial class MainWindowCP
	{
		/// <summary>Remove o ultimo item adicionado ao grupo ativo (pilha LIFO).</summary>
		private void _RemoveSelectedFromGroup()
		{
			// Does nothing when there is no active group or the index no longer fits the list.
			if (_activeGroupIndex < 0 || _activeGroupIndex >= _groups.Count) return;
			var group = _groups[_activeGroupIndex];
			if (group.Items.Count > 0)
			{
				// Removes only the last item; `RegionAssignments` is not changed here, and the
				// preview then shows no item label for an id it cannot find.
				group.Items.RemoveAt(group.Items.Count - 1);
				// The page is refreshed only when something was actually removed.
				_RefreshPaginaAgrupar();
			}
		}

		// ---------------------------------------------------------------
		// Preview visual da folha
		// ---------------------------------------------------------------
		private void _DrawLayoutPreview()
		{
			// The canvas may not be built yet, so there is nothing to draw on.
			if (_previewCanvas == null) return;

			// Every call redraws from scratch, and the old rectangles go with their click
			// handlers.
			_previewCanvas.Children.Clear();

			// With no valid selected group, only a hint is shown.
			if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count)
			{
				_previewCanvas.Children.Add(new TextBlock
				{
					Text = "Selecione um grupo a esquerda.",
					FontSize = 12,
					Foreground = _Brush("#999999"),
					FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
					Margin = new Thickness(20, 20, 0, 0)
				});
				return;
			}

			var group = _groups[_selectedGroupForPreview];
			// `tpl` may be null; the sheet and margins are still drawn, but no regions.
			var tpl = _layoutManager.GetTemplate(group.LayoutTemplateId);
			var sizes = SheetSize.GetStandardSizes();
			// A size name that is null or not in the standard list falls back to the first
			// standard size.
			var sheetSize = sizes.FirstOrDefault(s => s.Name == group.SheetSizeName) ?? sizes[0];

			double padding = 20;
			double availW = _previewCanvas.Width - padding * 2;
			double availH = _previewCanvas.Height - padding * 2;
			// Pixels per millimetre, taken as the smaller ratio so the whole sheet fits. Example:
			// a 440x340 canvas leaves 400x300; a 400x200 mm sheet gives min(1.0, 1.5) = 1.0, so
			// the width fills the space.
			double scale = Math.Min(availW / sheetSize.WidthMm, availH / sheetSize.HeightMm);

			double sheetW = sheetSize.WidthMm * scale;
			double sheetH = sheetSize.HeightMm * scale;
			// Centres the scaled sheet on both axes, which also keeps the padding on the tighter
			// side.
			double offsetX = (_previewCanvas.Width - sheetW) / 2;
			double offsetY = (_previewCanvas.Height - sheetH) / 2;

			// 1. Folha (borda externa)
			var sheetRect = new Rectangle
			{
				Width = sheetW,
				Height = sheetH,
				Fill = Brushes.White,
				Stroke = _Brush("#333333"),
				StrokeThickness = 1.5
			};
			Canvas.SetLeft(sheetRect, offsetX);
			Canvas.SetTop(sheetRect, offsetY);
			_previewCanvas.Children.Add(sheetRect);

			// 2. Area util (dentro das margens)
			double mL = sheetSize.MarginLeft * scale;
			// Margins are in millimetres and use the same scale as the sheet.
			double mR = sheetSize.MarginRight * scale;
			double mT = sheetSize.MarginTop * scale;
			double mB = sheetSize.MarginBottom * scale;

			var usableRect = new Rectangle
			{
				Width = sheetW - mL - mR,
				Height = sheetH - mT - mB,
				Fill = Brushes.Transparent,
				Stroke = _Brush("#C0C8DC"),
				StrokeThickness = 0.5,
				StrokeDashArray = new DoubleCollection { 4, 2 }
			};
			Canvas.SetLeft(usableRect, offsetX + mL);
			Canvas.SetTop(usableRect, offsetY + mT);
			_previewCanvas.Children.Add(usableRect);

			// 3. Legenda tamanho
			var sizeLabel = new TextBlock
			{
				Text = $"{sheetSize.Name} ({sheetSize.WidthMm}x{sheetSize.HeightMm}mm)",
				FontSize = 9,
				Foreground = _Brush("#999999"),
				FontFamily = new System.Windows.Media.FontFamily("Segoe UI")
			};
			Canvas.SetLeft(sizeLabel, offsetX);
			// The size caption sits 4 px below the sheet's bottom edge.
			Canvas.SetTop(sizeLabel, offsetY + sheetH + 4);
			_previewCanvas.Children.Add(sizeLabel);

			// 4. Regioes do template
			if (tpl != null)
			{
				foreach (var region in tpl.Regions)
				{
					// Region percentages are relative to the usable area, so X starts at the left
					// margin.
					double rx = offsetX + mL + sheetSize.UsableWidth * region.XPercent / 100 * scale;
					// `YPercent` is measured from the bottom, so the top edge is at 100 - Y - H
					// percent down. Example: Y=10, H=30 puts the top 60% down the usable height.
					double ry = offsetY + mT + sheetSize.UsableHeight * (100 - region.YPercent - region.HeightPercent) / 100 * scale;
					double rw = sheetSize.UsableWidth * region.WidthPercent / 100 * scale;
					double rh = sheetSize.UsableHeight * region.HeightPercent / 100 * scale;

					// The region type's colour comes as a string parsed by WPF's `ColorConverter`,
					// which throws on text it cannot read.
					var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(
						LayoutManager.GetRegionTypeColor(region.RegionType));

					var regionRect = new Rectangle
					{
						Width = Math.Max(rw, 1),
						Height = Math.Max(rh, 1),
						Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, color.R, color.G, color.B)),
						Stroke = new System.Windows.Media.SolidColorBrush(color),
						StrokeThickness = 1.5,
						Cursor = System.Windows.Input.Cursors.Hand
					};
					Canvas.SetLeft(regionRect, rx);
					Canvas.SetTop(regionRect, ry);
					_previewCanvas.Children.Add(regionRect);

					// Label da regiao + item atribuido
					string assignedLabel = "";
					// Assignments store the numeric id, so the item is found again by comparing
					// `ValorId` values.
					if (group.RegionAssignments.TryGetValue(region.Id, out long assignedId))
					{
						var item = group.Items.FirstOrDefault(it => ElementIdCompat.ValorId(it.Id) == assignedId);
						if (item != null)
							assignedLabel = $"\n-> {item.Name}";
					}

					var regionLabel = new TextBlock
					{
						Text = $"{region.Name}{assignedLabel}",
						FontSize = rw > 80 ? 9 : 7,
						Foreground = new System.Windows.Media.SolidColorBrush(color),
						FontWeight = System.Windows.FontWeights.SemiBold,
						FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
						TextWrapping = TextWrapping.Wrap,
						Width = Math.Max(rw - 6, 1),
						TextTrimming = TextTrimming.CharacterEllipsis
					};
					Canvas.SetLeft(regionLabel, rx + 3);
					Canvas.SetTop(regionLabel, ry + 3);
					_previewCanvas.Children.Add(regionLabel);

					// Click para atribuir conteudo
					string capturedRegionId = region.Id;
					regionRect.MouseLeftButtonDown += (s, e) =>
					{
						// Marks the click handled so it does not bubble further up the visual
						// tree.
						e.Handled = true;
						_AssignItemToRegion(capturedRegionId);
					};
				}
			}
		}

		/// <summary>Ciclo: proximo item elegivel nessa regiao (apos o ultimo, sem selecao).</summary>
		private void _AssignItemToRegion(string regionId)
		{
			// Same range guard as the drawing, since the selection can change between clicks.
			if (_selectedGroupForPreview < 0 || _selectedGroupForPreview >= _groups.Count) return;
			var group = _groups[_selectedGroupForPreview];
			// -1 stands for "nothing assigned" in the comparisons below.
			long currentAssigned = group.RegionAssignments.ContainsKey(regionId)
				? group.RegionAssignments[regionId] : -1L;

			// Eligible items are those not assigned to any region of the group, plus the item
			// already in this region, so one item never fills two regions.
			var eligible = group.Items
				.Where(it => !group.RegionAssignments.ContainsValue(ElementIdCompat.ValorId(it.Id))
					|| ElementIdCompat.ValorId(it.Id) == currentAssigned)
				.ToList();

			// With no eligible items the region is cleared.
			if (eligible.Count == 0)
			{
				if (group.RegionAssignments.ContainsKey(regionId))
					group.RegionAssignments.Remove(regionId);
			}
			else
			{
				// `curIdx` is -1 when nothing is assigned, so the next pick is the first eligible
				// item.
				int curIdx = eligible.FindIndex(it => ElementIdCompat.ValorId(it.Id) == currentAssigned);
				// The modulus uses `Count + 1` to add an empty step after the last item. Example:
				// 3 eligible items and the current one at index 2 gives next = 3, which clears the
				// region; the following click gives -1 + 1 = 0.
				int next = (curIdx + 1) % (eligible.Count + 1);
				if (next >= eligible.Count)
				{
					if (group.RegionAssignments.ContainsKey(regionId))
						group.RegionAssignments.Remove(regionId);
				}
				else
				{
					group.RegionAssignments[regionId] = ElementIdCompat.ValorId(eligible[next].Id);
				}
			}

			// Redraws so the new label appears; this also rebuilds every region rectangle.
			_DrawLayoutPreview();
		}

		/// <summary>
		/// Builds a three-row grid and stores its controls in window fields. The fields stay null
		/// until this runs, which is why `_UpdateSentidoToggleVisual` checks the buttons for null.
		/// </summary>
		private Grid _BuildEditorConfigPanel()
		{
			var root = new Grid();
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
			root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

			// Linha 0: Nome simples
			var nameRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
			nameRow.Children.Add(new TextBlock
			{
				Text = "Nome:", FontSize = 12, FontWeight = FontWeights.SemiBold,
				Foreground = ArtemisTheme.TextoTituloBrush, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 6, 0)
			});
			_txtTemplateName = new TextBox
			{
				Width = 240, Height = 26, FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
				BorderBrush = ArtemisTheme.BordaBrush, Padding = new Thickness(6, 0, 6, 0)
			};
			nameRow.Children.Add(_txtTemplateName);
			Grid.SetRow(nameRow, 0);
			root.Children.Add(nameRow);

			// Linha 1: Tamanho + Sentido (card-like row)
			var sizeCard = new Border
			{
				BorderBrush = System.Windows.Media.Brushes.Transparent,
				BorderThickness = new Thickness(0),
				CornerRadius = new CornerRadius(0),
				Background = System.Windows.Media.Brushes.Transparent,
				Padding = new Thickness(0, 4, 0, 4), Margin = new Thickness(0, 0, 0, 2)
			};
			var sizeRow = new StackPanel { Orientation = Orientation.Horizontal };
			sizeRow.Children.Add(new TextBlock
			{
				Text = "Tamanho:", FontSize = 11, FontWeight = FontWeights.SemiBold,
				Foreground = ArtemisTheme.TextoTituloBrush, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 6, 0)
			});
			_cmbEditorSheetSize = new ComboBox
			{
				Height = 26, Width = 170, FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
				Margin = new Thickness(0, 0, M_RAIO_CHIP, 0)
			};
			foreach (var size in SheetSize.GetStandardSizes())
				_cmbEditorSheetSize.Items.Add(new ComboBoxItem { Content = size.ToString(), Tag = size.Name });
			// The last entry carries the Tag "Custom", the same name the dimension boxes write
			// into `SheetSizeName`.
			_cmbEditorSheetSize.Items.Add(new ComboBoxItem { Content = "Custom (manual)", Tag = "Custom" });
			// The handler is attached after this selection, so setting the starting item does not
			// call `_OnFolhaTamanhoChanged`.
			_cmbEditorSheetSize.SelectedIndex = 1;
			_cmbEditorSheetSize.SelectionChanged += (s, e) => _OnFolhaTamanhoChanged();
			sizeRow.Children.Add(_cmbEditorSheetSize);

			// Botoes de sentido (Retrato/Paisagem) em toggle-pill
			sizeRow.Children.Add(new TextBlock
			{
				Text = "Sentido:", FontSize = 11, FontWeight = FontWeights.SemiBold,
				Foreground = ArtemisTheme.TextoTituloBrush, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 6, 0)
			});
			// Landscape starts highlighted; `_UpdateSentidoToggleVisual` sets the real state once
			// a template is being edited.
			_btnSentidoRetrato = _BotaoToggleSentido("Retrato", false);
			_btnSentidoRetrato.Click += (s, e) => _SetOrientacao("Retrato");
			sizeRow.Children.Add(_btnSentidoRetrato);
			_btnSentidoPaisagem = _BotaoToggleSentido("Paisagem", true);
			_btnSentidoPaisagem.Click += (s, e) => _SetOrientacao("Paisagem");
			_btnSentidoPaisagem.Margin = new Thickness(2, 0, M_RAIO_CHIP, 0);
			sizeRow.Children.Add(_btnSentidoPaisagem);

			// Dimensoes custom mm
			sizeRow.Children.Add(new TextBlock
			{
				Text = "Dimensoes (mm):", FontSize = 11, FontWeight = FontWeights.SemiBold,
				Foreground = ArtemisTheme.TextoTituloBrush, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 6, 0)
			});
			// Typing a width marks the template's size as "Custom", syncs the combo box, then
			// redraws.
			var wStack = _CampoMmStack("L", 70, out _txtFolhaLargura, v =>
			{
				if (_editingTemplate == null) return;
				_editingTemplate.LarguraMm = v;
				_editingTemplate.SheetSizeName = "Custom";
				_SyncSheetSizeCombo();
				_RefreshEditorCanvas();
			});
			sizeRow.Children.Add(wStack);
			sizeRow.Children.Add(new TextBlock
			{
				Text = "x", FontSize = 12, Foreground = ArtemisTheme.TextoDicaBrush,
				VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(2, 12, 2, 0)
			});
			// Height follows the same steps as width.
			var hStack = _CampoMmStack("A", 70, out _txtFolhaAltura, v =>
			{
				if (_editingTemplate == null) return;
				_editingTemplate.AlturaMm = v;
				_editingTemplate.SheetSizeName = "Custom";
				_SyncSheetSizeCombo();
				_RefreshEditorCanvas();
			});
			sizeRow.Children.Add(hStack);

			sizeCard.Child = sizeRow;
			Grid.SetRow(sizeCard, 1);
			root.Children.Add(sizeCard);

			// Linha 2: Margens + Carimbo (card-like row)
			var marginCard = new Border
			{
				BorderBrush = System.Windows.Media.Brushes.Transparent,
				BorderThickness = new Thickness(0),
				CornerRadius = new CornerRadius(0),
				Background = System.Windows.Media.Brushes.Transparent,
				Padding = new Thickness(0, 4, 0, 4)
			};
			var marginRow = new StackPanel { Orientation = Orientation.Horizontal };
			marginRow.Children.Add(new TextBlock
			{
				Text = "Margens (mm):", FontSize = 11, FontWeight = FontWeights.SemiBold,
				Foreground = ArtemisTheme.TextoTituloBrush, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), VerticalAlignment = VerticalAlignment.Center,
				Margin = new Thickness(0, 0, 8, 0)
			});
			// Margin boxes only change the template and redraw; the size name and combo box are
			// left as they are.
			marginRow.Children.Add(_CampoMmStack("Sup", 52, out _txtMargemSup, v =>
			{
				if (_editingTemplate != null) { _editingTemplate.MargemSup = v; _RefreshEditorCanvas(); }
			}));
			marginRow.Children.Add(_CampoMmStack("Inf", 52, out _txtMargemInf, v =>
			{
				if (_editingTemplate != null) { _editingTemplate.MargemInf = v; _RefreshEditorCanvas(); }
			}));
			marginRow.Children.Add(_CampoMmStack("Esq", 52, out _txtMargemEsq, v =>
			{
				if (_editingTemplate != null) { _editingTemplate.MargemEsq = v; _RefreshEditorCanvas(); }
			}));
			var marginDir = _CampoMmStack("Dir", 52, out _txtMargemDir, v =>
			{
				if (_editingTemplate != null) { _editingTemplate.MargemDir = v; _RefreshEditorCanvas(); }
			});
			marginDir.Margin = new Thickness(0, 0, M_RAIO_CHIP, 0);
			marginRow.Children.Add(marginDir);

			// Toggle "Adicionar carimbo"
			_btnCarimboToggle = _BotaoPill("Adicionar carimbo", false, ICONE_FOLHA, 11);
			_btnCarimboToggle.VerticalAlignment = VerticalAlignment.Center;
			_btnCarimboToggle.Margin = new Thickness(0, 12, 0, 0);
			_btnCarimboToggle.Click += (s, e) => _ToggleCarimbo();
			marginRow.Children.Add(_btnCarimboToggle);

			marginCard.Child = marginRow;
			Grid.SetRow(marginCard, 2);
			root.Children.Add(marginCard);

			return root;
		}

		private System.Windows.Controls.Button _BotaoToggleSentido(string texto, bool ativo)
		{
			// `ativo` picks primary colours for the chosen option and subtle ones otherwise; the
			// flat template removes the default button chrome.
			var b = new System.Windows.Controls.Button
			{
				Content = texto, Height = 28, Width = 86, FontSize = 11,
				FontWeight = FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
				Foreground = ativo ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoTituloBrush,
				Background = ativo ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.FundoSecaoSutilBrush,
				BorderBrush = ativo ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush,
				BorderThickness = new Thickness(1),
				Cursor = System.Windows.Input.Cursors.Hand,
				Margin = new Thickness(0, 0, 0, 0),
				Template = _FlatButtonTemplate()
			};
			return b;
		}

		private void _UpdateSentidoToggleVisual()
		{
			// With no template being edited, `retrato` is false, so landscape is shown as chosen.
			bool retrato = _editingTemplate != null && _editingTemplate.Orientacao == "Retrato";
			if (_btnSentidoRetrato != null)
			{
				_btnSentidoRetrato.BorderBrush = retrato ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
				// Background is set by the two conditional lines, one for each state, and comes
				// out the same as a ternary would.
				if (!retrato) _btnSentidoRetrato.Background = ArtemisTheme.FundoSecaoSutilBrush;
				_btnSentidoRetrato.Foreground = retrato ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoTituloBrush;
				if (retrato) _btnSentidoRetrato.Background = ArtemisTheme.BotaoPrimarioBrush;
			}
			if (_btnSentidoPaisagem != null)
			{
				_btnSentidoPaisagem.BorderBrush = !retrato ? ArtemisTheme.BotaoPrimarioBrush : ArtemisTheme.BordaBrush;
				if (retrato) _btnSentidoPaisagem.Background = ArtemisTheme.FundoSecaoSutilBrush;
				_btnSentidoPaisagem.Foreground = !retrato ? System.Windows.Media.Brushes.White : ArtemisTheme.TextoTituloBrush;
				if (!retrato) _btnSentidoPaisagem.Background = ArtemisTheme.BotaoPrimarioBrush;
			}
		}

		/// <summary>
		/// Returns a small label stacked over a text box and hands the box back through `txtOut`.
		/// `onChanged` gets a value only on LostFocus, not on each keystroke.
		/// </summary>
		private StackPanel _CampoMmStack(string label, double width, out TextBox txtOut, Action<double> onChanged)
		{
			var s = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
			s.Children.Add(new TextBlock { Text = label, FontSize = 9, Foreground = ArtemisTheme.TextoDicaBrush, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), Margin = new Thickness(0, 0, 0, 1) });
			var txt = new TextBox
			{
				Width = width, Height = 22, FontSize = 11, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
				BorderBrush = ArtemisTheme.BordaBrush, Padding = new Thickness(4, 0, 4, 0),
				VerticalContentAlignment = System.Windows.VerticalAlignment.Center
			};
			txt.LostFocus += (s2, e) =>
			{
				// While `_suppressFolhaEvents` is set, leaving the box changes nothing.
				if (_suppressFolhaEvents) return;
				// Commas become dots before an invariant-culture parse, so "12,5" reads as 12.5.
				// Text that fails to parse is ignored, and the template keeps its old value while
				// the box keeps the typed text.
				if (double.TryParse(txt.Text.Replace(",", "."), System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out double v))
				{
					// Negative input is clamped to 0 before it reaches the template, e.g. -5
					// becomes 0. The text box is not rewritten.
					v = Math.Max(0, v);
					onChanged(v);
				}
			};
			s.Children.Add(txt);
			txtOut = txt;
			return s;
		}
	}
}
