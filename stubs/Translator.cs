// Stand-in (stubs/) for the platform's translator service: sentences come from the stand-in store.
using System.Linq;
using PlatformStandIns;

namespace Fenlalio.Translator.Services.Contracts.Core
{
    public enum SentenceTypeDataContract
    {
        PlainText
    }

    public static class TranslatorManager
    {
        /// <summary>The stored sentence for the code and language, else the default value.</summary>
        public static string GetSpecificSentenceValue(string code, string languageCode, SentenceTypeDataContract sentenceType, object sentenceParameters, string defaultValue)
        {
            var sentence = StandInData.Load().Sentences.FirstOrDefault(item => item.Code == code && item.LanguageCode == languageCode);
            return sentence != null ? sentence.Value : defaultValue;
        }
    }
}
