/*
 * Loads the saved appearance choice for a client root, shows it in a modal dialog with mode, hair,
 * face and color lists, and writes the edited choice back through ProductionAppearance.Save. List
 * indices are stored directly, except color, which is stored 101 higher, and mode, which is stored
 * as a string.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ObdaVik.Launcher;

internal static class ProductionAppearanceForm
{
    /// <summary>
    /// Hair indices that allow a color other than the first; any other hair style forces color back
    /// to index 0.
    /// </summary>
    private static readonly HashSet<int> Dynamic = [2, 3, 10, 11];

    internal static void ShowDialog(IWin32Window owner, string root)
    {
        var current = ProductionAppearance.Load(root);
        var form = new Form
        {
            Text = "Apariencias Fafurion",
            ClientSize = new Size(550, 435),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false
        };
        try
        {
            var mode = AddCombo(20, "Apariencias", new[]
            {
                "Catálogo completo",
                "Piloto anterior",
                "High Five original"
            });
            // Only "catalogue" and "pilot" are matched, so any other stored mode opens as index 2
            // and is saved back as "original".
            mode.SelectedIndex = current.Mode == "catalogue" ? 0 : current.Mode == "pilot" ? 1 : 2;
            var hair = AddCombo(65, "Estilo de pelo", Enumerable.Range(1, 17).Select(i => $"Estilo {i:00}").ToArray());
            hair.SelectedIndex = current.Hair;
            var face = AddCombo(110, "Rostro", Enumerable.Range(1, 6).Select(i => $"Rostro {i}").ToArray());
            face.SelectedIndex = current.Face;
            var color = AddCombo(155, "Color", Enumerable.Range(101, 10)
                .Select(i => i == 101 ? "Color de diseño original" : $"Color adaptado {i - 101}")
                .ToArray());
            // Colors are stored as 101 to 110 and shown as indices 0 to 9, so a stored 103 selects
            // "Color adaptado 2"; Save adds 101 back.
            color.SelectedIndex = current.Color - 101;

            // Hair and face apply only in catalogue mode, and color also needs a Dynamic hair
            // index. The reset to color index 0 runs in every mode, so a non-Dynamic hair always
            // saves color 101.
            void UpdateAvailability()
            {
                hair.Enabled = face.Enabled = mode.SelectedIndex == 0;
                color.Enabled = mode.SelectedIndex == 0 && Dynamic.Contains(hair.SelectedIndex);
                if (!Dynamic.Contains(hair.SelectedIndex)) color.SelectedIndex = 0;
            }

            mode.SelectedIndexChanged += (_, _) => UpdateAvailability();
            hair.SelectedIndexChanged += (_, _) => UpdateAvailability();
            // Called once after wiring so the enabled state and the color reset match the loaded
            // values before the dialog appears.
            UpdateAvailability();

            form.Controls.Add(new Label
            {
                Text = "Catálogo: cabezas completas Fafurion para las 16 razas/sexos.\n" +
                       "Pelo A y Rostro A muestran tu selección de este menú.\n" +
                       "Otros peinados y rostros del juego usan piezas Fafurion.\n" +
                       "Colores A–D: A diseño; B castaño/C rubio/D cobrizo en todos los estilos.\n" +
                       "La barba del enano cambia junto con la cara.\n" +
                       "Piloto anterior y High Five original permiten comparar.\n" +
                       "Guarda con el juego cerrado y pulsa JUGAR.",
                Location = new Point(20, 205),
                Size = new Size(510, 155)
            });
            var save = new Button { Text = "Guardar", Location = new Point(315, 385), Size = new Size(100, 32) };
            var cancel = new Button
            {
                Text = "Cancelar",
                Location = new Point(425, 385),
                Size = new Size(100, 32),
                DialogResult = DialogResult.Cancel
            };
            form.Controls.Add(save);
            form.Controls.Add(cancel);
            // DialogResult is set to OK only after Save succeeds, which closes the dialog; on an
            // exception the warning is shown and the dialog stays open with the current
            // selections.
            save.Click += (_, _) =>
            {
                try
                {
                    ProductionAppearance.Save(root, new ProductionAppearance.Choice(
                        mode.SelectedIndex == 0 ? "catalogue" : mode.SelectedIndex == 1 ? "pilot" : "original",
                        hair.SelectedIndex,
                        color.SelectedIndex + 101,
                        face.SelectedIndex));
                    form.DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(form, ex.Message, "Apariencias",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            form.ShowDialog(owner);
        }
        finally
        {
            // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
            // after Guardar, Cancelar or an exception.
            form.Dispose();
        }

        // The label sits 4 pixels below the combo's top to line up with its text, and DropDownList
        // limits input to the listed values.
        ComboBox AddCombo(int y, string label, string[] values)
        {
            form.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(20, y + 4),
                Size = new Size(110, 24)
            });
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(145, y),
                Size = new Size(375, 28)
            };
            combo.Items.AddRange(values);
            form.Controls.Add(combo);
            return combo;
        }
    }
}
