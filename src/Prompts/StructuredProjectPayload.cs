/*
 * A plain data shape for one project, split into project, client, team, financials and _raw
 * blocks. Every nested block, down to each team person and the client's primary contact, is
 * created by a property initializer. A new payload therefore has no null blocks, only null or
 * default leaf values.
 */
namespace LittleHelper.Prompts
{
    public class StructuredProjectPayload
    {
        /// <summary>
        /// The initializers let callers set nested values directly, for example
        /// payload.client.primaryContact.fullName, without creating the blocks first.
        /// </summary>
        public ProjectBlock project { get; set; } = new ProjectBlock();
        public ClientBlock client { get; set; } = new ClientBlock();
        public TeamBlock team { get; set; } = new TeamBlock();
        public FinancialsBlock financials { get; set; } = new FinancialsBlock();

        public RawBlock _raw { get; set; } = new RawBlock();

        public class ProjectBlock
        {
            public string id { get; set; }
            public string idShort { get; set; }
            public string name { get; set; }
            public string longName { get; set; }
            public string category { get; set; }
        }

        public class ClientBlock
        {
            public string name { get; set; }
            public string address { get; set; }
            public PrimaryContactBlock primaryContact { get; set; } = new PrimaryContactBlock();
        }

        public class PrimaryContactBlock
        {
            public string firstName { get; set; }
            public string lastName { get; set; }
            public string fullName { get; set; }
        }

        public class TeamBlock
        {
            /// <summary>
            /// Each of the five roles gets its own PersonBlock instance, so setting one role's name
            /// never changes another.
            /// </summary>
            public PersonBlock projectManager { get; set; } = new PersonBlock();
            public PersonBlock principal { get; set; } = new PersonBlock();
            public PersonBlock supervisor { get; set; } = new PersonBlock();
            public PersonBlock biller { get; set; } = new PersonBlock();
            public PersonBlock proposalManager { get; set; } = new PersonBlock();
        }

        public class PersonBlock
        {
            public string name { get; set; }
            public string email { get; set; }
        }

        public class FinancialsBlock
        {
            /// <summary>
            /// The nullable type keeps a missing revenue (null) separate from a stated revenue of
            /// zero.
            /// </summary>
            public decimal? revenue { get; set; }
            public string currency { get; set; }
        }

        public class RawBlock
        {
            /// <summary>
            /// These are non-nullable ints, so they read 0 until assigned.
            /// </summary>
            public int index { get; set; }
            public int count { get; set; }
        }
    }
}
