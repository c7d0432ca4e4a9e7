using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Fennetix.Instalador
{
    /// <summary>
    /// O {site}/jogo/versao.json: a versão publicada e o zip dela. The fields carry the JSON's own
    /// names.
    /// </summary>
    [DataContract]
    sealed class Manifesto
    {
        [DataMember(IsRequired = true)] public string versao;
        [DataMember(IsRequired = true)] public string zip;
        /// <summary>The zip's size in bytes.</summary>
        [DataMember(IsRequired = true)] public long tamanho;
        /// <summary>The zip's SHA-256 as lowercase hex, which Instalacao.Baixar compares exactly.</summary>
        [DataMember(IsRequired = true)] public string sha256;

        /// <summary>The manifest, or null when the text is not JSON or a field is missing or empty.</summary>
        public static Manifesto Ler(string json)
        {
            try
            {
                using (var s = new MemoryStream(Encoding.UTF8.GetBytes(json ?? "")))
                {
                    var m = (Manifesto)new DataContractJsonSerializer(typeof(Manifesto)).ReadObject(s);
                    if (m == null || string.IsNullOrEmpty(m.versao) || string.IsNullOrEmpty(m.zip)
                        || string.IsNullOrEmpty(m.sha256) || m.tamanho <= 0)
                        return null;
                    return m;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
