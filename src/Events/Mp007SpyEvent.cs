using System;
using System.Text;
using TelsaTra.Mp007.Enums;

namespace TelsaTra.Mp007.Events
{
    /// <summary>
    /// Mp007 Spy Event
    /// </summary>
    [Serializable]
    public class Mp007SpyEvent : AbstractSpyEvent
    {
        /// <summary>
        /// Goes between two appended bit groups, never before the first.
        /// </summary>
        private const string Separator = " ";
        /// <summary>
        /// Bits afficher
        /// </summary>
        /// <value>Bits value.</value>
        public string Bits => _bits.ToString();

        /// <summary>
        /// Ajout des bits 
        /// </summary>
        public void AddBits(string bits)
        {
            // The first call adds no separator. For example, AddBits("01") then AddBits("1010")
            // gives "01 1010".
            if (_bits.Length > 0)
                _bits.Append(Separator);
            _bits.Append(bits);
        }


     
        /// <summary>
        /// Bits (avec un espace entre le prefixe et le mot ))
        /// </summary>
        protected StringBuilder _bits;                    

        /// <summary>
        /// Ctor 
        /// </summary>
        public Mp007SpyEvent()
        {
            // The builder is created here so Bits and AddBits never see null; copy constructors
            // then replace it with a builder of their own.
            _bits = new StringBuilder();
        }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Derived classes add their own bracketed fields after this prefix through
            // base.ToString().
            return $"[MP007EVENT:{Bits}]";
        }

    }

    /// <summary>
    /// Mp007 Spy Event with Header informations
    /// </summary>
    [Serializable]
    public class Mp007SpyEventWithHeader : Mp007SpyEvent
    {
        /// <summary>
        /// Ctor 
        /// </summary>
        public Mp007SpyEventWithHeader()
        {
            // Header starts as Unknown until a decoder or copy constructor sets it.
            Header = EMp007Header.Unknown;
        }

        /// <summary>
        /// Ctor de recopie
        /// </summary>
        /// <param name="spyEvent">Evenement a recopié</param>
        public Mp007SpyEventWithHeader(Mp007SpyEvent spyEvent)
            : this()
        {
            // A new builder is built from the text, so appending to the copy leaves the source
            // unchanged. A null spyEvent throws here.
            _bits = new StringBuilder(spyEvent.Bits);
        }

        /// <summary>
        /// HEADER
        /// </summary>
        /// <value>Header value.</value>
        public EMp007Header Header { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}[HEADER:{Header}]";
        }
    }

    /// <summary>
    /// Mp007 spy frame event
    /// </summary>
    [Serializable]
    public class Mp007SpyFrameEvent : Mp007SpyEventWithHeader
    {
        /// <summary>
        /// Default ctor
        /// </summary>
        public Mp007SpyFrameEvent()
        {
            // The defaults also apply when the copy constructor gets null and returns early.
            Header = EMp007Header.Unknown;
            Sender = EMp007EventSender.Unknown;
            Type = EMp007FrameTypeEvent.Unknown;
        }

        /// <summary>
        /// Copy ctor 
        /// </summary>
        /// <param name="spyEvent">Spy event to copy</param>
        public Mp007SpyFrameEvent(Mp007SpyEventWithHeader spyEvent) : this()
        {
            // A null source is accepted and leaves every field at its Unknown default.
            if (spyEvent == null)
                return;
            // Bits and Header are copied; Sender and Type keep their Unknown defaults.
            _bits = new StringBuilder(spyEvent.Bits);
            Header = spyEvent.Header;
        }


        /// <summary>
        /// Designe l'emetteur de l'Event 
        /// </summary>
        /// <value>Intervenor</value>
        public EMp007EventSender Sender { get; set; }

        /// <summary>
        /// Type de l'evenement
        /// </summary>
        /// <value>Type value</value>
        public EMp007FrameTypeEvent Type { get; set; }

        /// <summary>
        /// Affichage
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return $"{base.ToString()}[SENDER:{Sender}][TYPE:{Type}]";
        }
    }
}
