/*
 * Holds one imported layout's metadata as a data contract whose member names are fixed as the
 * serialized keys and whose Order values set their sequence. The computed properties build paths
 * in the layout library folder and read the import date.
 */
using System;
using System.Collections.Generic;

namespace Artemis.FrontEnd.Dialogs
{
    [System.Runtime.Serialization.DataContract]
    public sealed class LayoutImportado
    {
        [System.Runtime.Serialization.DataMember(Name = "nome", Order = 1)] public string Nome;
        [System.Runtime.Serialization.DataMember(Name = "arquivo", Order = 2)] public string Arquivo;
        [System.Runtime.Serialization.DataMember(Name = "importado_em", Order = 3)] public string ImportadoEm;
        /// <summary>
        /// With EmitDefaultValue false, a null here, and in the next two fields, is left out of the
        /// serialized output.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "origem", Order = 4, EmitDefaultValue = false)] public string Origem;
        [System.Runtime.Serialization.DataMember(Name = "ultimo_uso", Order = 5, EmitDefaultValue = false)] public string UltimoUso;
        [System.Runtime.Serialization.DataMember(Name = "selecao", Order = 6, EmitDefaultValue = false)] public List<string> Selecao;
        // Caminho do arquivo do layout na biblioteca.
        public string CaminhoArquivo { get { return System.IO.Path.Combine(BibliotecaLayouts.Pasta, Arquivo ?? ""); } }
        /// <summary>
        /// The metadata file sits beside the layout, so "a.xml" gives "a.xml.json".
        /// </summary>
        internal string CaminhoMetadados { get { return CaminhoArquivo + ".json"; } }
        public DateTime? DataImportacao { get { return BibliotecaLayouts._Data(ImportadoEm); } }
    }
}
