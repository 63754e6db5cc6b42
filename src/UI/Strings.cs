using System;
using System.Collections.Generic;
using System.Globalization;

namespace Arch.UI
{
  // The add-in's own texts (ribbon, dialogs, the fallback pane) in the languages the panel speaks.
  public sealed class Strings
  {
    private static readonly Dictionary<string, Dictionary<string, string>> Texts = new Dictionary<string, Dictionary<string, string>>
    {
      ["en"] = new Dictionary<string, string>
      {
        ["paneTitle"] = "Arch",
        ["ribbonButton"] = "AI Render",
        ["ribbonTip"] = "Open the Arch panel to render 3D views with AI.",
        ["ribbonLongTip"] = "Pick a 3D view, choose a style and get a photorealistic render. Results can be placed in the model or saved beside it.",
        ["noPanelTitle"] = "The Arch panel could not start",
        ["noPanelLead"] = "It needs the Microsoft Edge WebView2 Runtime. Install it, then restart Revit.",
        ["noPanelButton"] = "Get WebView2",
        ["pickTitle"] = "Choose a walkthrough video",
        ["pickFilter"] = "Videos (AVI, MP4, MOV)",
        ["tooBigTitle"] = "File too large",
        ["tooBigLead"] = "This video has {size} MiB. The limit is 256 MiB.",
        ["folderTitle"] = "Choose where to create the folder \"{name}\"",
      },
      ["pt"] = new Dictionary<string, string>
      {
        ["paneTitle"] = "Arch",
        ["ribbonButton"] = "Render IA",
        ["ribbonTip"] = "Abre o painel Arch para renderizar vistas 3D com IA.",
        ["ribbonLongTip"] = "Escolha uma vista 3D e um estilo e receba um render fotorrealista. Os resultados podem ser colocados no modelo ou salvos ao lado dele.",
        ["noPanelTitle"] = "O painel Arch não pôde iniciar",
        ["noPanelLead"] = "Ele precisa do Microsoft Edge WebView2 Runtime. Instale-o e reinicie o Revit.",
        ["noPanelButton"] = "Baixar o WebView2",
        ["pickTitle"] = "Escolha um vídeo de percurso",
        ["pickFilter"] = "Vídeos (AVI, MP4, MOV)",
        ["tooBigTitle"] = "Arquivo muito grande",
        ["tooBigLead"] = "Este vídeo tem {size} MiB. O limite é 256 MiB.",
        ["folderTitle"] = "Escolha onde criar a pasta \"{name}\"",
      },
      ["es"] = new Dictionary<string, string>
      {
        ["paneTitle"] = "Arch",
        ["ribbonButton"] = "Render IA",
        ["ribbonTip"] = "Abre el panel Arch para renderizar vistas 3D con IA.",
        ["ribbonLongTip"] = "Elija una vista 3D y un estilo y reciba un render fotorrealista. Los resultados se pueden colocar en el modelo o guardar junto a él.",
        ["noPanelTitle"] = "El panel Arch no pudo iniciarse",
        ["noPanelLead"] = "Necesita Microsoft Edge WebView2 Runtime. Instálelo y reinicie Revit.",
        ["noPanelButton"] = "Descargar WebView2",
        ["pickTitle"] = "Elija un video de recorrido",
        ["pickFilter"] = "Videos (AVI, MP4, MOV)",
        ["tooBigTitle"] = "Archivo demasiado grande",
        ["tooBigLead"] = "Este video tiene {size} MiB. El límite es 256 MiB.",
        ["folderTitle"] = "Elija dónde crear la carpeta \"{name}\"",
      },
    };

    private readonly Dictionary<string, string> own;

    public Strings(string language)
    {
      own = Texts.TryGetValue(language ?? "", out var texts) ? texts : Texts["en"];
    }

    // Falls back to English, then to the key itself.
    public string this[string key]
    {
      get { string value; return own.TryGetValue(key, out value) || Texts["en"].TryGetValue(key, out value) ? value : key; }
    }

    // Fills the {name} placeholders of the text.
    public string Get(string key, params (string Name, object Value)[] values)
    {
      string result = this[key];
      foreach (var pair in values)
        result = result.Replace("{" + pair.Name + "}", Convert.ToString(pair.Value, CultureInfo.InvariantCulture));
      return result;
    }
  }
}
