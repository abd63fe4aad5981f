using System;
using System.Collections.Generic;
using NormeTra.UaBase;

namespace NormeTra.UaServer
{
    /// <summary>
    /// Holds the texts of status codes per locale and gives them to the clients in the locales
    /// they prefer.
    /// </summary>
    public class ResourceManager : IDisposable
    {
        #region Constructors
        public ResourceManager(ApplicationInstance application)
        {
            m_statusTexts = new Dictionary<uint, Dictionary<string, string>>();
        }
        #endregion

        #region IDisposable Members
        public void Dispose()
        {
            lock (m_lock)
            {
                m_statusTexts.Clear();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Adds (or replaces) the text of a status code in a locale.
        /// </summary>
        public void Add(uint statusCode, string locale, string text)
        {
            lock (m_lock)
            {
                Dictionary<string, string> texts;

                if (!m_statusTexts.TryGetValue(statusCode & 0xFFFF0000, out texts))
                {
                    texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    m_statusTexts.Add(statusCode & 0xFFFF0000, texts);
                }

                texts[locale ?? String.Empty] = text;
            }
        }

        /// <summary>
        /// Returns the text in the preferred locales. Only status codes have registered texts, so
        /// a text is returned as it was given.
        /// </summary>
        public LocalizedText Translate(IList<string> preferredLocales, LocalizedText text)
        {
            return text;
        }

        /// <summary>
        /// Gives a bare status code the registered text of its code in the first preferred locale
        /// that has one (or in any locale if none of them has); a status with diagnostics of its
        /// own is returned as it is.
        /// </summary>
        public StatusCode Translate(IList<string> preferredLocales, StatusCode statusCode)
        {
            if (statusCode.Diagnostics != null)
            {
                return statusCode;
            }

            lock (m_lock)
            {
                Dictionary<string, string> texts;

                if (!m_statusTexts.TryGetValue(statusCode.CodeBits, out texts) || texts.Count == 0)
                {
                    return statusCode;
                }

                KeyValuePair<string, string> selected = default(KeyValuePair<string, string>);
                bool found = false;

                if (preferredLocales != null)
                {
                    foreach (string locale in preferredLocales)
                    {
                        string text;

                        if (locale != null && texts.TryGetValue(locale, out text))
                        {
                            selected = new KeyValuePair<string, string>(locale, text);
                            found = true;
                            break;
                        }
                    }
                }

                if (!found)
                {
                    foreach (KeyValuePair<string, string> entry in texts)
                    {
                        selected = entry;
                        break;
                    }
                }

                return new StatusCode(statusCode.Code, null, null, new LocalizedText(selected.Key, selected.Value), null, StatusCodes.Good);
            }
        }
        #endregion

        #region Private Fields
        private readonly object m_lock = new object();
        private readonly Dictionary<uint, Dictionary<string, string>> m_statusTexts;
        #endregion
    }
}
