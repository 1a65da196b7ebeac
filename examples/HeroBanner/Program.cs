using Shared;

// The shared controls that a sibling program shows: a HeroBanner, and a Card below it.
var form = new Form { Text = "HeroBanner", BackColor = Theme.Back, ClientSize = new Size(900, 620) };
form.Controls.Add(new HeroBanner { Badge = "Now in beta", Lead = "Study-level systems for both simulators.", Location = new Point(24, 24), Width = 852 });
form.Controls.Add(new Card(simRows: 1) { Location = new Point(24, 292) });
Application.Run(form);
